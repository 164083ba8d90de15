// Stand-in for the obfuscator's runtime start-up (outside code that is not part of this program).
// Bootstrap's static constructor calls it; the real one prepares the hidden-string tables, which
// this build neither has nor decodes, so the stand-in does nothing.
namespace ObfuscatorRuntime
{
    internal static class Startup
    {
        internal static void Run()
        {
        }
    }
}
