/*
 * Drives the simulation on a background thread: each cycle runs one SimEngine tick and one
 * PlcRuntime scan, then waits for the interval. The thread exists only while the engine or the
 * logic is enabled; the enable setters and SetInterval call SyncThread, which starts Loop or stops
 * it. _sync guards the status fields read by GetStatus and is also the monitor Loop waits on, so
 * SetInterval and Stop can wake it early. RunCycles instead runs cycles on the caller's thread
 * with virtual time.
 */
using System;
using System.Diagnostics;
using System.Threading;
using zenrelin.S7Simulator;

namespace zenrelin.S7Simulator
{
    internal sealed class ScanScheduler : IDisposable
    {
        private readonly SimEngine _engine;
        private readonly PlcRuntime _logic;
        /// <summary>
        /// Lock for the status fields and the monitor that Loop waits on between cycles.
        /// </summary>
        private readonly object _sync;

        private Thread _thread;
        /// <summary>
        /// Cleared by Stop to end Loop; volatile so the worker sees the change without taking a
        /// lock.
        /// </summary>
        private volatile bool _running;
        private volatile bool _engineEnabled;
        private volatile bool _logicEnabled;
        private volatile int _intervalMs;
        /// <summary>
        /// Written only under _sync in Cycle and read together in GetStatus.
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
            // The interval stays at 100 ms until SetInterval is called.
            _intervalMs = 100;
        }

        public bool IsRunning { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return _running; } }
        public bool EngineEnabled { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return _engineEnabled; } }
        public bool LogicEnabled { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return _logicEnabled; } }

        public int IntervalMs { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return _intervalMs; } }

        /// <summary>
        /// The pulse wakes a waiting Loop, so the new interval applies from its next wait instead
        /// of after the old one runs out.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetInterval(int ms) { _intervalMs = ms; _logic.SetInterval(ms); lock (_sync) Monitor.PulseAll(_sync); SyncThread(); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetEngineEnabled(bool on)
        {
            // SimEngine.Tick returns at once while the engine is stopped.
            _engineEnabled = on;
            if (on) _engine.Start(); else _engine.Stop();
            SyncThread();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetLogicEnabled(bool on)
        {
            _logicEnabled = on;
            if (on) _logic.Start(); else _logic.Stop();
            SyncThread();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void GetStatus(out bool running, out long scans, out double lastMs, out string error)
        {
            lock (_sync)
            {
                running = _running;
                scans = _scanCount;
                lastMs = _lastScanMs;
                error = _lastError;
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SyncThread()
        {
            // The thread runs while the engine or the logic is enabled.
            bool want = (_engineEnabled || _logicEnabled) && !_disposed;
            if (want && !_running)
            {
                // _running is set before the thread starts, so Loop's first check already sees it
                // true.
                _running = true;
                _thread = new Thread(Loop) { IsBackground = true, Name = "ScanScheduler" };
                _thread.Start();
            }
            else if (!want && _running) Stop();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Loop()
        {
            while (_running)
            {
                Cycle(false);
                lock (_sync) if (_running) Monitor.Wait(_sync, _intervalMs);   // Stop 与 SetInterval 唤醒，不等满一个周期
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RunCycles(int count)
        {
            // Each cycle runs on the caller's thread with virtual time and does not wait between
            // cycles.
            for (int i = 0; i < count; i++) Cycle(true);
        }

        /// <summary>
        /// One cycle: the rules, then the logic scan. RunCycles runs them at once, so the logic
        /// clock moves one interval a cycle (PlcRuntime.Step) and timers pass their presets.
        /// </summary>
        private void Cycle(bool virtualTime)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string error = null;
            try
            {
                if (_engineEnabled) _engine.Tick();
                if (_logicEnabled)
                {
                    if (virtualTime) _logic.Step(); else _logic.ScanOnce();
                }
            }
            catch (Exception ex) { error = ex.Message; }
            lock (_sync)
            {
                _scanCount++;
                // The measured time covers both the tick and the scan.
                _lastScanMs = watch.Elapsed.TotalMilliseconds;
                // A failed cycle still counts and records its time, and its message stays until a
                // later failure replaces it.
                if (error != null) _lastError = error;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Stop()
        {
            _running = false;
            lock (_sync) Monitor.PulseAll(_sync);
            Thread t = _thread;
            _thread = null;
            // Joining is skipped on the worker thread itself, which would otherwise wait on itself
            // forever.
            if (t != null && t != Thread.CurrentThread) t.Join();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            if (_disposed) return;
            // Setting _disposed first keeps SyncThread from starting the thread again after
            // disposal.
            _disposed = true;
            Stop();
        }
    }
}
