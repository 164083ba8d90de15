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

    /// <summary>
    /// Lookup of a hidden string. The hidden text is not decoded here: the placeholder is the id
    /// itself as decimal text, so every id stays distinct (see README).
    /// </summary>
    internal static string KX0HrYNeb(int id)
    {
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
