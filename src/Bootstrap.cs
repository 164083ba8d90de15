using System.Windows.Forms;
using zenrelin.S7Simulator;

internal class Bootstrap
{
    /// <summary>
    /// Runs Startup.Run once, before the first use of Bootstrap.
    /// </summary>
    static Bootstrap()
    {
        ObfuscatorRuntime.Startup.Run();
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
