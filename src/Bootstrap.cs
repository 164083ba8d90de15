using System.Windows.Forms;
using zenrelin.S7Simulator;

internal class Bootstrap
{
    /// <summary>
    /// Runs vEB6drODu once, before the first use of Bootstrap.
    /// </summary>
    static Bootstrap()
    {
        vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.vEB6drODu();
    }
}
