namespace ObfuscatorRuntime.Initialization
{
    using System.Windows.Forms;
    using zenrelin.S7Simulator;
    using ObfuscatorRuntime;
    using ObfuscatorRuntime.Metadata;
    using ObfuscatorRuntime.Resources;
    using System.Net.Sockets;
    using System.ServiceProcess;

    internal partial class StartupStub
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Initialize()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public StartupStub()
        {
            
            DPUIJ8UdZGF9fkiJdZC(this);
        }

        


        private static bool initialized = false;

        /// <summary>
        /// Runs once per application domain, before the first instance or static member use, so
        /// Startup.Run always runs before the instance constructor.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static StartupStub()
        {
            
            ObfuscatorRuntime.Startup.Run();
        }
    }
}
