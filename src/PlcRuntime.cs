using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
namespace zenrelin.S7Simulator
{
    /// <summary>
    /// Every member is marked NoInlining, so each keeps its own frame in stack traces and the JIT
    /// never folds it into its callers.
    /// </summary>
    internal sealed class PlcRuntime : IDisposable {
        /// <summary>
        /// Readonly collections and the memory reference cannot be replaced after construction.
        /// Resetting state has to clear or change their contents, not assign new instances.
        /// </summary>
        readonly PlcMemory _memory = default(PlcMemory);
        readonly object _sync = default(object);
        readonly Dictionary<string, double> _locals = default(Dictionary<string, double>);
        readonly Dictionary<string, TimerState> _timers = default(Dictionary<string, TimerState>);
        readonly Dictionary<string, CounterState> _counters = default(Dictionary<string, CounterState>);
        readonly Dictionary<string, bool> _edges = default(Dictionary<string, bool>);
        readonly Dictionary<string, bool> _bistables = default(Dictionary<string, bool>);
        readonly Dictionary<string, double> _probes = default(Dictionary<string, double>);
        /// <summary>
        /// System.Random is not thread-safe, so calls from more than one thread at once need
        /// outside locking.
        /// </summary>
        readonly Random _rng = default(Random);
        readonly Dictionary<string, CallFrame> _frames = default(Dictionary<string, CallFrame>);
        readonly Dictionary<string, byte[]> _lmem = default(Dictionary<string, byte[]>);
        readonly List<string> _frameStack = default(List<string>);
        LogicProgram _program = default(LogicProgram);
        LogicProgram _ladder = default(LogicProgram);
        bool _returnRequested = default(bool);
        /// <summary>
        /// Volatile makes a write from one thread visible to reads on other threads without a lock.
        /// It does not make a read-then-write sequence atomic.
        /// </summary>
        volatile bool _running = default(bool);
        int _scanMs = default(int);
        long _scanCount = default(long);
        double _lastScanMs = default(double);
        string _lastError = default(string);
        bool _disposed = default(bool);
        /// <summary>
        /// Static and readonly, so all runtime instances read one shared clock. It can be assigned
        /// only in the static constructor.
        /// </summary>
        static readonly Stopwatch _clock;
        double _virtualOffsetMs = default(double);
        bool _virtualScan = default(bool);
        long _sysTimeCalls = default(long);
        public bool ReturnRequested {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return true; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RequestReturn() { }

        double NowMs {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0; }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlcRuntime(PlcMemory memory) { }
        public PlcMemory Memory { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(PlcMemory); } }
        public bool IsRunning { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }
        public int ScanIntervalMs {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return 0; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetProgram(LogicProgram program) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLadderProgram(LogicProgram program) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LogicProgram GetProgram() { return default(LogicProgram); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LogicProgram GetLadderProgram() { return default(LogicProgram); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetAddressKeys() { return default(List<string>); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddKeys(List<string> keys, LogicProgram p) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetInterval(int ms) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Step() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScanOnce() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double SystemBit(string name) { return 0; }
        /// <summary>
        /// Out parameters must be assigned on every return path, so callers always get defined
        /// values, even before any scan has run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetStatus(out bool running, out long scans, out double lastMs, out string error) { running = default(bool); scans = default(long); lastMs = default(double); error = default(string); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<LogicVarSnapshot> GetVariables() { return default(List<LogicVarSnapshot>); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void CollectVars(List<LogicVarSnapshot> list, HashSet<string> seen, LogicProgram p) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetProbe(string key, double value) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Dictionary<string, double> GetProbes() { return default(Dictionary<string, double>); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double ReadVar(LogicVar v) { return 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteVar(LogicVar v, double value) { }

        // ---- L 临时变量(Block 栈帧)----
        [MethodImpl(MethodImplOptions.NoInlining)]
        byte[] LStack(string block) { return default(byte[]); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        double ReadL(LogicVar v) { return 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void WriteL(LogicVar v, double value) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CallBlock(string target, int line) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CallBlock(string target, int line, List<CallArgBind> binds) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string LocalKey(LogicBlock block, string param) { return default(string); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void RunBuiltin(LogicBlock block, CallFrame frame) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecBox(BoxStmt b) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void BoxError(BoxStmt b, string why) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void WriteRemainder(BoxStmt b, int remainder, int skipBytes) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void WriteBoxWord(BoxStmt b, short w) { }

        // ---- 取整 ----
        [MethodImpl(MethodImplOptions.NoInlining)]
        static long ToInt64(double v) { return 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static short ToWord(double v) { return default(short); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int ToDWord(double v) { return default(int); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static float ToReal(double v) { return default(float); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static double ConvertValue(string sf, string df, double v) { return 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static double RoundSat(double v, double lo, double hi) { return 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static double Fit16(LogicVar target, short w) { return 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static double FrameValue(CallFrame frame, LogicVar v, double def) { return 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        CallFrame CurrentFrame() { return default(CallFrame); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        string InstKey(string raw) { return default(string); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double CallFunc(string name, List<LogicExpr> args, int line) { return 0; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal double ReadSysTime(LogicVar target) { return 0; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RequireArgs(string name, List<LogicExpr> args, int count, int line) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        string TimerName(List<LogicExpr> args, string func, int line) { return default(string); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        double EvalTon(List<LogicExpr> args, int line, bool isTof) { return 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        double EvalCtu(List<LogicExpr> args, int line) { return 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        double EvalCtd(List<LogicExpr> args, int line) { return 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        double EvalEdge(List<LogicExpr> args, int line, bool rising) { return 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose() { }

        /// <summary>
        /// A reference type, so every holder of a frame sees changes made to its Locals map.
        /// </summary>
        sealed class CallFrame { [MethodImpl(MethodImplOptions.NoInlining)] public CallFrame() { }
            public string BlockName = default(string);
            public Dictionary<string, double> Locals = default(Dictionary<string, double>);
        }

        /// <summary>
        /// A class rather than a struct, so a TimerState fetched from the dictionary can be updated
        /// in place and the change is kept without storing it back.
        /// </summary>
        sealed class TimerState { [MethodImpl(MethodImplOptions.NoInlining)] public TimerState() { }
            public double ElapsedMs = default(double);
            public double LastTickMs = default(double);
            public bool LastInput = default(bool);
        }

        /// <summary>
        /// Same reference semantics as TimerState: changing Count or the last-input flags on a
        /// fetched instance changes the stored entry.
        /// </summary>
        sealed class CounterState { [MethodImpl(MethodImplOptions.NoInlining)] public CounterState() { }
            public int Count = default(int);
            public bool LastCu = default(bool);
            public bool LastCd = default(bool);
        }

        /// <summary>
        /// Runs at most once per AppDomain, before the first instance is created or any static
        /// member is touched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static PlcRuntime() {
            // The clock starts here, on first use of the type. It then keeps running across Start,
            // Stop and program changes of every instance, and is never restarted by them.
            _clock = Stopwatch.StartNew();
 }
    }
}
