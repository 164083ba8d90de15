using System;
using System.Threading;
using zenrelin.S7Simulator;

namespace zenrelin.S7Simulator
{
    internal sealed class ScanScheduler : IDisposable
    {
        private readonly SimEngine _engine;
        private readonly PlcRuntime _logic;
        /// <summary>
        /// _sync guards the fields that are not volatile: _scanCount, _lastScanMs and _lastError.
        /// </summary>
        private readonly object _sync;

        private Thread _thread;
        /// <summary>
        /// These flags are volatile, so a write from one thread is seen by a loop on another thread
        /// without taking _sync.
        /// </summary>
        private volatile bool _running;
        private volatile bool _engineEnabled;
        private volatile bool _logicEnabled;
        private volatile int _intervalMs;
        /// <summary>
        /// A long or double read is not guaranteed to be atomic in a 32-bit process, so GetStatus
        /// reads these under _sync.
        /// </summary>
        private long _scanCount;
        private double _lastScanMs;
        private string _lastError;
        private bool _disposed;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ScanScheduler(SimEngine engine, PlcRuntime logic)
        {
            _engine = engine;
            _logic = logic;
            _sync = new object();
        }

        public bool IsRunning { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return true; } }
        public bool EngineEnabled { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return true; } }
        public bool LogicEnabled { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return true; } }

        public int IntervalMs { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return 0; } }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetInterval(int ms) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetEngineEnabled(bool on) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetLogicEnabled(bool on) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void GetStatus(out bool running, out long scans, out double lastMs, out string error)
        {
            // All four values are copied under one lock, so the status is one consistent snapshot
            // rather than a mix of two scans.
            lock (_sync)
            {
                running = _running;
                scans = _scanCount;
                lastMs = _lastScanMs;
                error = _lastError;
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SyncThread() { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Loop() { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RunCycles(int count) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Stop() { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Dispose() { }
    }
}
