/*
 * Simulates a PLC scan cycle: each scan runs the text program body and then the ladder program
 * body, and those bodies call back into ReadVar/WriteVar, CallBlock, ExecBox and CallFunc to reach
 * variables, blocks, box instructions and functions. Runtime state sits in instance dictionaries:
 * global locals, timer/counter/edge/bistable instances, block frames, L stacks and probes.
 * Replacing either program clears all of it. Most public entry points take the _sync lock, and
 * because Monitor locks are reentrant, callbacks made from a body during ScanOnce on the same
 * thread do not block. Timers and clock bits read a process-wide stopwatch plus a virtual offset
 * that Step advances by one scan interval. Block calls push frame keys, so timers and counters
 * inside an FB get per-instance keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
namespace zenrelin.S7Simulator
{
    internal sealed class PlcRuntime : IDisposable {
        /// <summary>
        /// Backing storage for variables that carry an S7 address; a failed read or write there is
        /// turned into a LogicRunException naming the variable's address text.
        /// </summary>
        readonly PlcMemory _memory = default(PlcMemory);
        /// <summary>
        /// Lock taken by most public methods; reentrant, so ReadVar/WriteVar called from a body
        /// during a locked ScanOnce on the same thread proceed.
        /// </summary>
        readonly object _sync = default(object);
        /// <summary>
        /// Values of global variables that have no address, keyed by Key or else Name, ignoring
        /// case; a key never written reads as 0.
        /// </summary>
        readonly Dictionary<string, double> _locals = default(Dictionary<string, double>);
        /// <summary>
        /// Timer instances keyed by the instance key from InstKey; an entry is created on first
        /// evaluation and kept until ResetState.
        /// </summary>
        readonly Dictionary<string, TimerState> _timers = default(Dictionary<string, TimerState>);
        readonly Dictionary<string, CounterState> _counters = default(Dictionary<string, CounterState>);
        /// <summary>
        /// Last CLK value per R_TRIG/F_TRIG instance; a missing entry counts as false, so a CLK
        /// that is high on the first call reports a rising edge.
        /// </summary>
        readonly Dictionary<string, bool> _edges = default(Dictionary<string, bool>);
        /// <summary>
        /// Stored Q of each SR/RS instance; a missing entry counts as false.
        /// </summary>
        readonly Dictionary<string, bool> _bistables = default(Dictionary<string, bool>);
        /// <summary>
        /// Unlike the other tables this one uses the default, case-sensitive comparer, so "a" and
        /// "A" are separate probes.
        /// </summary>
        readonly Dictionary<string, double> _probes = default(Dictionary<string, double>);
        readonly Random _rng = default(Random);
        /// <summary>
        /// Block frames keyed by the block key, or "key@instance" for an FB called with an
        /// instance, prefixed by the enclosing frame key when nested; FB frames survive across
        /// scans.
        /// </summary>
        readonly Dictionary<string, CallFrame> _frames = default(Dictionary<string, CallFrame>);
        /// <summary>
        /// Per-block L stack bytes for Temp variables, keyed by block name and sized lazily by
        /// LStack.
        /// </summary>
        readonly Dictionary<string, byte[]> _lmem = default(Dictionary<string, byte[]>);
        /// <summary>
        /// Keys of the frames currently executing, innermost last; cleared before each program body
        /// and again after the scan.
        /// </summary>
        readonly List<string> _frameStack = default(List<string>);
        LogicProgram _program = default(LogicProgram);
        LogicProgram _ladder = default(LogicProgram);
        /// <summary>
        /// Cleared before each program body and after every block call, so a request raised by
        /// RequestReturn lasts only until the enclosing body or block finishes.
        /// </summary>
        bool _returnRequested = default(bool);
        /// <summary>
        /// Volatile because IsRunning reads it and Stop writes it without taking the lock.
        /// </summary>
        volatile bool _running = default(bool);
        int _scanMs = default(int);
        long _scanCount = default(long);
        /// <summary>
        /// Real duration of the last ScanOnce, measured on the stopwatch alone, so the virtual
        /// offset added by Step does not inflate it.
        /// </summary>
        double _lastScanMs = default(double);
        string _lastError = default(string);
        bool _disposed = default(bool);
        /// <summary>
        /// Shared by every instance and started in the static constructor, so all runtimes see the
        /// same clock phase.
        /// </summary>
        static readonly Stopwatch _clock;
        /// <summary>
        /// Added to real time in NowMs and ReadSysTime; it grows by the scan interval on each
        /// stepped scan, and nothing here resets it, ResetState included.
        /// </summary>
        double _virtualOffsetMs = default(double);
        /// <summary>
        /// True only while Step is running its scan, which tells ScanOnce to advance the virtual
        /// clock.
        /// </summary>
        bool _virtualScan = default(bool);
        long _sysTimeCalls = default(long);
        /// <summary>
        /// Read-only view of the flag raised by RequestReturn.
        /// </summary>
        public bool ReturnRequested {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _returnRequested; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RequestReturn() { _returnRequested = true; }

        /// <summary>
        /// Time base for timers and clock bits. After 5 stepped scans at 100 ms, it runs 500 ms
        /// ahead of the stopwatch.
        /// </summary>
        double NowMs {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _clock.Elapsed.TotalMilliseconds + _virtualOffsetMs; }
        }
        /// <summary>
        /// Every state table except _probes compares keys without regard to case, so "Motor" and
        /// "MOTOR" share one timer, local or frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlcRuntime(PlcMemory memory) {
            _memory = memory;
            _sync = new object();
            _locals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _timers = new Dictionary<string, TimerState>(StringComparer.OrdinalIgnoreCase);
            _counters = new Dictionary<string, CounterState>(StringComparer.OrdinalIgnoreCase);
            _edges = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            _bistables = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            _probes = new Dictionary<string, double>();
            _rng = new Random();
            _frames = new Dictionary<string, CallFrame>(StringComparer.OrdinalIgnoreCase);
            _lmem = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            _frameStack = new List<string>();
            // Default interval of 100 ms; this is also the amount Step advances the virtual clock
            // per scan.
            _scanMs = 100;
        }
        public PlcMemory Memory { [MethodImpl(MethodImplOptions.NoInlining)] get { return _memory; } }
        public bool IsRunning { [MethodImpl(MethodImplOptions.NoInlining)] get { return _running; } }
        /// <summary>
        /// The setter stores the value as given, through SetInterval. With a value of 0, Step no
        /// longer advances virtual time, so stepped timers do not run.
        /// </summary>
        public int ScanIntervalMs {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return _scanMs; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { SetInterval(value); }
        }
        /// <summary>指令表（文本）模式的程序；换程序时清掉定时器、计数器、沿、局部变量等运行状态。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetProgram(LogicProgram program) { lock (_sync) { _program = program; ResetState(); } }
        /// <summary>梯形图（块）模式的程序。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLadderProgram(LogicProgram program) { lock (_sync) { _ladder = program; ResetState(); } }
        /// <summary>
        /// Returns the reference without taking the lock; a concurrent SetProgram may replace it
        /// right after.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LogicProgram GetProgram() { return _program; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LogicProgram GetLadderProgram() { return _ladder; }
        /// <summary>两个程序读写的地址键（去重）。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetAddressKeys() {
            // Text program keys come first, then ladder keys not already present. Duplicates are
            // found with List.Contains, which is case-sensitive here, unlike the runtime tables.
            var keys = new List<string>();
            AddKeys(keys, _program);
            AddKeys(keys, _ladder);
            return keys;
        }
        /// <summary>
        /// A null program, or one whose Vars is null, contributes nothing, even if its own
        /// GetAddressKeys would return keys.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddKeys(List<string> keys, LogicProgram p) {
            if (p == null || p.Vars == null) return;
            foreach (var k in p.GetAddressKeys())
                if (!keys.Contains(k)) keys.Add(k);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetInterval(int ms) { _scanMs = ms; }
        /// <summary>进入运行：清掉上次的错误与扫描计数。扫描本身由 ScanScheduler 的周期调用 ScanOnce。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { lock (_sync) { _lastError = null; _scanCount = 0; _running = true; } }
        /// <summary>
        /// Only clears the flag, without the lock. Timers keep their LastTickMs, so after a restart
        /// a TON whose IN stayed on adds the whole pause to ElapsedMs on its next evaluation
        /// (capped at PT). Starting again also resets the scan count, so FirstScan reads 1 again.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop() { _running = false; }
        /// <summary>
        /// 单步：执行一次扫描，时钟按一个扫描周期前进（不等真实时间），
        /// 所以连续单步 n 次，定时器就走过 n 个周期。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Step() {
            // _virtualScan is set inside the lock so the nested ScanOnce, which re-enters the same
            // lock, sees it. The finally clears it even if the scan throws something other than
            // LogicRunException.
            lock (_sync)
            {
                _virtualScan = true;
                try { ScanOnce(); }
                finally { _virtualScan = false; }
            }
        }
        /// <summary>
        /// 执行一次扫描：文本程序体，再梯形图程序体。运行时错误（LogicRunException）中止本次扫描并
        /// 记为最后错误，下一周期照常扫描。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScanOnce() {
            // Holds the lock for the whole scan, so reads and writes from other threads wait until
            // both bodies finish.
            lock (_sync)
            {
                // After Dispose a scan does nothing, and the scan count no longer changes.
                if (_disposed) return;
                // The virtual clock is advanced before the bodies run, so timers evaluated in this
                // stepped scan already see the extra interval.
                if (_virtualScan) _virtualOffsetMs += _scanMs;
                // Sampled from the stopwatch without the virtual offset, so _lastScanMs reflects
                // real execution time.
                double t0 = _clock.Elapsed.TotalMilliseconds;
                try
                {
                    // The text program runs before the ladder program, so ladder logic sees the
                    // values the text program wrote in the same scan. A null program or body is
                    // skipped.
                    foreach (var p in new[] { _program, _ladder })
                    {
                        // The return flag and frame stack are reset for each body, so a return in
                        // the text program does not skip the ladder body.
                        _returnRequested = false;
                        _frameStack.Clear();
                        if (p != null && p.Body != null) p.Body.Exec(this);
                    }
                }
                catch (LogicRunException ex)
                {
                    // Only LogicRunException is caught. The first such error abandons the rest of
                    // the scan, including the ladder body when the text program threw. Any other
                    // exception leaves ScanOnce after the finally block, and the scan count is not
                    // incremented.
                    _lastError = ex.Message;
                }
                finally
                {
                    _returnRequested = false;
                    _frameStack.Clear();
                }
                // Incremented after the bodies run, including after a caught error, so FirstScan
                // reads 1 throughout the first scan after Start or construction.
                _scanCount++;
                _lastScanMs = _clock.Elapsed.TotalMilliseconds - t0;
            }
        }
        /// <summary>系统存储器位（FirstScan、AlwaysTRUE/AlwaysFALSE）与时钟存储器位（Clock_10Hz … Clock_0.5Hz）。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double SystemBit(string name) {
            // Unknown names return 0, not an error.
            double hz;
            switch (name)
            {
                case "FirstScan": return _scanCount == 0 ? 1 : 0;
                case "AlwaysTRUE": return 1;
                case "AlwaysFALSE": return 0;
                case "Clock_10Hz": hz = 10; break;
                case "Clock_5Hz": hz = 5; break;
                case "Clock_2.5Hz": hz = 2.5; break;
                case "Clock_2Hz": hz = 2; break;
                case "Clock_1.25Hz": hz = 1.25; break;
                case "Clock_1Hz": hz = 1; break;
                case "Clock_0.625Hz": hz = 0.625; break;
                case "Clock_0.5Hz": hz = 0.5; break;
                default: return 0;
            }
            // Example: 2.5 Hz gives a 400 ms period, and the bit is 1 during the first 200 ms of
            // each period, counted from stopwatch start plus the virtual offset.
            double period = 1000 / hz;
            return NowMs % period < period / 2 ? 1 : 0;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetStatus(out bool running, out long scans, out double lastMs, out string error) {
            // The four values are read under one lock, so they come from the same point between
            // scans.
            lock (_sync)
            {
                running = _running; scans = _scanCount; lastMs = _lastScanMs; error = _lastError;
            }
        }
        /// <summary>两个程序的全局变量（块内局部变量除外）及其当前值。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<LogicVarSnapshot> GetVariables() {
            // Holds the lock while formatting, so each value is read between scans and not in the
            // middle of one.
            lock (_sync)
            {
                var list = new List<LogicVarSnapshot>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                CollectVars(list, seen, _program);
                CollectVars(list, seen, _ladder);
                return list;
            }
        }
        /// <summary>
        /// Frame-local variables are skipped. Keys seen earlier are skipped too, so a variable
        /// declared in both programs is reported once, with the text program's metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void CollectVars(List<LogicVarSnapshot> list, HashSet<string> seen, LogicProgram p) {
            if (p == null || p.Vars == null) return;
            foreach (var v in p.Vars)
            {
                string key = v.Key ?? v.Name;
                if (v.IsFrameLocal || !seen.Add(key)) continue;
                string value;
                // A read that fails with LogicRunException, such as an out-of-range address, shows
                // the error message as its value instead of failing the whole snapshot.
                try { value = LogicTypes.Format(v.Type, ReadVar(v)); }
                catch (LogicRunException ex) { value = ex.Message; }
                list.Add(new LogicVarSnapshot { Name = v.Name, Address = v.AddressText, Type = v.TypeName, Value = value, Key = key });
            }
        }
        /// <summary>
        /// Stored under the lock; program changes clear probes through ResetState.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetProbe(string key, double value) { lock (_sync) _probes[key] = value; }
        /// <summary>
        /// Returns a copy, so the caller can enumerate it outside the lock while scans keep
        /// writing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Dictionary<string, double> GetProbes() { lock (_sync) return new Dictionary<string, double>(_probes); }
        /// <summary>块参数/静态变量取当前帧，Temp 取 L 栈，地址变量取 PLC 存储区，其余取全局局部变量表。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double ReadVar(LogicVar v) {
            // Lookup order: a Temp goes to the owning block's L stack; any other frame-local uses
            // the current frame (0 if the parameter was never set); otherwise an unaddressed
            // variable reads _locals, and an addressed one reads memory.
            lock (_sync)
            {
                if (v.IsFrameLocal)
                {
                    if (IsTemp(v)) return ReadL(v);
                    // Outside any block call there is no frame, so a frame-local non-Temp falls
                    // through to the _locals or address path below.
                    CallFrame f = CurrentFrame();
                    if (f != null) return FrameValue(f, v, 0);
                }
                if (v.Address == null)
                {
                    double d;
                    return _locals.TryGetValue(v.Key ?? v.Name, out d) ? d : 0;
                }
                S7Address a = v.Address;
                // BOOL uses the bit address. Other types read Width bytes, with start and length
                // passed multiplied by 8; a REAL at byte 4, for example, gives start 32 and length
                // 32.
                if (v.Type == LogicVarType.Bool)
                {
                    bool bit;
                    if (!_memory.ReadBit(a.Area, a.DbNumber, a.BitAddress, out bit)) throw new LogicRunException("地址越界: " + v.AddressText);
                    return bit ? 1 : 0;
                }
                byte[] buf = new byte[Width(v.Type)];
                if (!_memory.Read(a.Area, a.DbNumber, a.ByteOffset * 8, buf.Length * 8, buf)) throw new LogicRunException("地址越界: " + v.AddressText);
                return Decode(v.Type, buf, 0);
            }
        }
        /// <summary>
        /// Same routing as ReadVar. Frame and _locals values go through Fit, so they wrap as if
        /// written to memory and read back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteVar(LogicVar v, double value) {
            lock (_sync)
            {
                if (v.IsFrameLocal)
                {
                    if (IsTemp(v)) { WriteL(v, value); return; }
                    CallFrame f = CurrentFrame();
                    if (f != null) { f.Locals[v.Name] = Fit(v.Type, value); return; }
                }
                // Fit example: INT 40000 is stored as -25536, BYTE 256.4 as 0, BOOL 5 as 1, while
                // a REAL keeps 40000.5 unrounded.
                if (v.Address == null) { _locals[v.Key ?? v.Name] = Fit(v.Type, value); return; }
                S7Address a = v.Address;
                // A BOOL write sets the bit for any non-zero value; other types are written as
                // big-endian bytes from Encode.
                bool ok = v.Type == LogicVarType.Bool
                    ? _memory.WriteBit(a.Area, a.DbNumber, a.BitAddress, value != 0)
                    : _memory.Write(a.Area, a.DbNumber, a.ByteOffset * 8, Width(v.Type) * 8, Encode(v.Type, value));
                if (!ok) throw new LogicRunException("地址越界: " + v.AddressText);
            }
        }

        /// <summary>
        /// Matches the kind "Temp" without regard to case; only these variables live in the L stack
        /// rather than the frame's Locals.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool IsTemp(LogicVar v) { return string.Equals(v.Kind, "Temp", StringComparison.OrdinalIgnoreCase); }

        /// <summary>类型所占字节数（BOOL 在 L 栈里占 1 字节）。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Width(LogicVarType t) { return Math.Max(1, S7DataTypes.ByteCount(LogicTypes.ToS7(t), 0)); }

        /// <summary>按类型编码为大端字节（S7 字节序），整数按位宽回绕。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static byte[] Encode(LogicVarType t, double v) {
            // Integers are rounded half away from zero and then wrapped. INT -1.5 becomes -2,
            // giving 0xFF 0xFE; WORD 70000 wraps to 4464, giving 0x11 0x70.
            switch (t)
            {
                case LogicVarType.Bool: return new[] { (byte)(v != 0 ? 1 : 0) };
                case LogicVarType.Byte: return new[] { (byte)ToInt64(v) };
                case LogicVarType.Word:
                case LogicVarType.Int: short w = ToWord(v); return new[] { (byte)(w >> 8), (byte)w };
                // LREAL writes the IEEE 754 bits most significant byte first.
                case LogicVarType.LReal: long q = BitConverter.DoubleToInt64Bits(v); var r = new byte[8]; for (int i = 0; i < 8; i++) r[i] = (byte)(q >> (56 - 8 * i)); return r;
                // The default branch covers DINT, DWORD, REAL and any other type as four
                // big-endian bytes. REAL uses single-precision bits; everything else goes through
                // ToDWord.
                default:
                    int d = t == LogicVarType.Real ? BitConverter.ToInt32(BitConverter.GetBytes(ToReal(v)), 0) : ToDWord(v);
                    return new[] { (byte)(d >> 24), (byte)(d >> 16), (byte)(d >> 8), (byte)d };
            }
        }

        /// <summary>
        /// Reads the same bytes with a type-dependent sign: 0xFF 0xFE is 65534 as WORD and -2 as
        /// INT. DWORD is unsigned through uint, while the other four-byte integer types stay
        /// signed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static double Decode(LogicVarType t, byte[] b, int at) {
            switch (t)
            {
                case LogicVarType.Bool: return b[at] & 1;
                case LogicVarType.Byte: return b[at];
                case LogicVarType.Word: return (ushort)(b[at] << 8 | b[at + 1]);
                case LogicVarType.Int: return (short)(b[at] << 8 | b[at + 1]);
                case LogicVarType.LReal: long q = 0; for (int i = 0; i < 8; i++) q = q << 8 | b[at + i]; return BitConverter.Int64BitsToDouble(q);
                default:
                    int d = b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
                    // GetBytes and ToSingle both use machine byte order, so the int assembled
                    // big-endian above round-trips to the same float bits.
                    if (t == LogicVarType.Real) return BitConverter.ToSingle(BitConverter.GetBytes(d), 0);
                    return t == LogicVarType.DWord ? (double)(uint)d : d;
            }
        }

        /// <summary>值按变量类型取整回绕（与写进存储区再读出相同）；REAL、LREAL 保留 double 精度。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static double Fit(LogicVarType t, double v) { return t == LogicVarType.Real || t == LogicVarType.LReal ? v : Decode(t, Encode(t, v), 0); }

        // ---- L 临时变量(Block 栈帧)----
        [MethodImpl(MethodImplOptions.NoInlining)]
        byte[] LStack(string block) {
            // One buffer per block name, created on first use and kept until ResetState. Its size
            // is the furthest Temp end: a Temp INT at 0 and a REAL at 2 give max(2, 6) = 6 bytes.
            // If the block is unknown, the buffer has zero length, and every access fails the
            // bounds check.
            byte[] buf;
            if (!_lmem.TryGetValue(block, out buf))
            {
                // 大小 = 块内 Temp 变量的最大 LOffset + 宽度
                int size = 0;
                LogicBlock b = FindBlock(block);
                if (b != null)
                    foreach (var t in b.LocalsOf("Temp")) size = Math.Max(size, t.LOffset + Width(t.Type));
                _lmem[block] = buf = new byte[size];
            }
            return buf;
        }
        /// <summary>
        /// Rejects a negative offset or a value extending past the buffer, for example a REAL at
        /// offset 4 in a 6-byte stack.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        double ReadL(LogicVar v) {
            byte[] l = LStack(v.OwnerBlock);
            if (v.LOffset < 0 || v.LOffset + Width(v.Type) > l.Length) throw new LogicRunException("L 栈越界: " + v.Name);
            return Decode(v.Type, l, v.LOffset);
        }
        /// <summary>
        /// Encodes first, so the bounds check uses the encoded length, then copies the bytes in
        /// place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void WriteL(LogicVar v, double value) {
            byte[] l = LStack(v.OwnerBlock), b = Encode(v.Type, value);
            if (v.LOffset < 0 || v.LOffset + b.Length > l.Length) throw new LogicRunException("L 栈越界: " + v.Name);
            Buffer.BlockCopy(b, 0, l, v.LOffset, b.Length);
        }

        /// <summary>
        /// The text program is searched first, so a ladder block with the same name is hidden
        /// behind it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        LogicBlock FindBlock(string name) {
            return (_program != null ? _program.FindBlock(name) : null) ?? (_ladder != null ? _ladder.FindBlock(name) : null);
        }

        /// <summary>
        /// Without bindings no arguments are passed or copied back, and FBs use the shared frame of
        /// their block key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CallBlock(string target, int line) { CallBlock(target, line, null); }

        /// <summary>
        /// 调用 FB/FC：实参（Value）在调用方求值后传入块帧，块体执行后把形参值写回输出实参（Target）。
        /// FB 的帧按实例（各调用处一个）保留（静态变量跨扫描保持），FC 的帧每次调用清空；Temp 在块的 L 栈里，进入时清零。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CallBlock(string target, int line, List<CallArgBind> binds, string instance = null) {
            // An unknown block is a runtime error that carries the calling line number.
            LogicBlock block = FindBlock(target);
            if (block == null) throw new LogicRunException("第 " + line + " 行: 调用的块不存在: " + target);
            // An FB with an instance gets its own frame "key@instance"; FCs, and FBs without an
            // instance, share the frame under the block key. InstKey then prefixes the enclosing
            // frame key, so instance "A" of FB "Mix" called inside frame "Line@L1" becomes
            // "Line@L1/Mix@A".
            string key = InstKey(block.Type == "FB" && instance != null ? block.Key + "@" + instance : block.Key);
            CallFrame frame;
            if (!_frames.TryGetValue(key, out frame)) _frames[key] = frame = new CallFrame { BlockName = block.Name };
            // An FC starts each call with empty locals; an FB keeps statics and earlier inputs
            // between calls and scans.
            if (block.Type == "FC") frame.Locals.Clear();
            if (binds != null)
                foreach (var b in binds)
                    if (b.Value != null) frame.Locals[LocalKey(block, b.Param)] = Fit(TypeOf(block, b.Param), b.Value.Eval(this));
            _frameStack.Add(key);
            try
            {
                // A block without a body is handled by RunBuiltin; otherwise the block's L stack
                // is zeroed before the body runs.
                if (block.Body == null) RunBuiltin(block, frame);
                else
                {
                    byte[] l = LStack(block.Name);
                    // Zeroing on entry means Temp values never carry over from an earlier call of
                    // the same block.
                    Array.Clear(l, 0, l.Length);
                    block.Body.Exec(this);
                }
            }
            finally
            {
                // The frame is popped even when the body throws, and the return flag is cleared,
                // so a return inside the block ends only that block.
                _frameStack.RemoveAt(_frameStack.Count - 1);
                _returnRequested = false;
            }
            // Outputs are copied after the pop, so each Target resolves in the caller's frame.
            // Only parameters that actually have a value in the frame are written back; a
            // parameter with both Value and Target acts as in/out.
            if (binds != null)
                foreach (var b in binds)
                {
                    double d;
                    if (b.Target != null && frame.Locals.TryGetValue(LocalKey(block, b.Param), out d)) WriteVar(b.Target, d);
                }
        }
        /// <summary>
        /// An undeclared parameter defaults to REAL, which makes Fit leave its value untouched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static LogicVarType TypeOf(LogicBlock block, string param) {
            LogicVar p = block.FindLocal(param);
            return p != null ? p.Type : LogicVarType.Real;
        }
        /// <summary>形参在帧里的键：按块声明的写法（大小写不同的实参名也落到同一键）。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string LocalKey(LogicBlock block, string param) {
            // Falls back to the name as written when the block declares no such parameter.
            LogicVar p = block.FindLocal(param);
            return p != null ? p.Name : param;
        }
        /// <summary>无程序体的块 = IEC 库 FB（TON/TOF、CTU/CTD、R_TRIG/F_TRIG），状态按实例保存。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void RunBuiltin(LogicBlock block, CallFrame frame) {
            // Builds an argument list shaped like the function-call form: the upper-cased block
            // name as the instance name, then parameter values (missing ones as 0). Because this
            // block's frame is on the stack, InstKey turns the name into "<frame key>/TON", so
            // each instance keeps its own timer state.
            string name = block.Name.ToUpperInvariant();
            var args = new List<LogicExpr> { new StringExpr { Text = name } };
            Action<string> arg = p => { double d; frame.Locals.TryGetValue(p, out d); args.Add(new ConstExpr { Value = d }); };
            switch (name)
            {
                case "TON":
                case "TOF":
                    arg("IN"); arg("PT");
                    // ET is read right after EvalTon, under the same instance key, so it reflects
                    // this call's update.
                    frame.Locals["Q"] = EvalTon(args, 0, name == "TOF");
                    frame.Locals["ET"] = _timers[InstKey(name)].ElapsedMs;
                    break;
                case "CTU":
                case "CTD":
                    // The argument order matches what EvalCtu (CU, R, PV) and EvalCtd (CD, LD, PV)
                    // read positionally.
                    arg(name == "CTU" ? "CU" : "CD"); arg(name == "CTU" ? "R" : "LD"); arg("PV");
                    frame.Locals["Q"] = name == "CTU" ? EvalCtu(args, 0) : EvalCtd(args, 0);
                    frame.Locals["CV"] = _counters[InstKey(name)].Count;
                    break;
                case "R_TRIG":
                case "F_TRIG":
                    arg("CLK");
                    frame.Locals["Q"] = EvalEdge(args, 0, name == "R_TRIG");
                    break;
                default:
                    // Any other bodiless block name is a runtime error.
                    throw new LogicRunException("块没有程序体: " + block.Name);
            }
        }
        /// <summary>
        /// 功能框：MOVE、算术（ADD/SUB/MUL/DIV/MOD、MIN/MAX/LIMIT、NEG/ABS、INC/DEC、SQRT/SIN…）、
        /// 字的位运算（INV/SHL/SHR/ROL/ROR）、类型转换（CONV 或 X_TO_Y，源/目标类型在 Src/Dst）、
        /// 位域 SET_BF/RESET_BF（从 Target 起 In1 个位）与 FILL（从 Target 起 In2 个同类型元素填 In1）。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecBox(BoxStmt b) {
            // Conversions are detected first: "_TO_" after the first character, or CONV. Src and
            // Dst override the parsed names, so "INT_TO_REAL" gives INT to REAL. The result then
            // passes through WriteVar, which fits it to the Target type again.
            string cmd = (b.Cmd ?? "").ToUpperInvariant();
            int conv = cmd.IndexOf("_TO_", StringComparison.Ordinal);
            if (conv > 0 || cmd == "CONV")
            {
                string sf = b.Src ?? (conv > 0 ? cmd.Substring(0, conv) : null), df = b.Dst ?? (conv > 0 ? cmd.Substring(conv + 4) : null);
                WriteVar(b.Target, ConvertValue(sf, df, b.In1.Eval(this)));
                return;
            }
            // Strips a type suffix, so "ADD_INT" and "SUB_LREAL" run as ADD and SUB; the
            // arithmetic itself does not depend on the suffix.
            if (cmd.EndsWith("_LREAL") || cmd.EndsWith("_REAL") || cmd.EndsWith("_DINT") || cmd.EndsWith("_INT"))
                cmd = cmd.Substring(0, cmd.LastIndexOf('_'));
            // A missing In1 or In2 reads as 0; both are evaluated once, before the command is
            // chosen.
            double x = b.In1 != null ? b.In1.Eval(this) : 0, y = b.In2 != null ? b.In2.Eval(this) : 0;
            // Every target type except REAL and LREAL counts as integral here, so BYTE and DINT
            // targets get truncating division.
            bool integral = b.Target.Type != LogicVarType.Real && b.Target.Type != LogicVarType.LReal;
            switch (cmd)
            {
                case "MOVE": WriteVar(b.Target, x); return;
                case "ADD": WriteVar(b.Target, x + y); return;
                case "SUB": WriteVar(b.Target, x - y); return;
                case "MUL": WriteVar(b.Target, x * y); return;
                case "DIV":
                    if (y == 0) BoxError(b, CpuErrors.RtZeroDivide);
                    // BoxError throws, so nothing is written on a zero divisor. Integer targets
                    // truncate toward zero: -7 / 2 gives -3, while a REAL target gets -3.5.
                    WriteVar(b.Target, integral ? Math.Truncate(x / y) : x / y);
                    return;
                case "MOD":
                    if (y == 0) BoxError(b, CpuErrors.RtZeroDivide);
                    // The remainder takes the sign of the dividend: -7 MOD 2 gives -1.
                    WriteVar(b.Target, x % y);
                    return;
                case "MIN": WriteVar(b.Target, Math.Min(x, y)); return;
                case "MAX": WriteVar(b.Target, Math.Max(x, y)); return;
                case "LIMIT": WriteVar(b.Target, Math.Min(Math.Max(y, x), b.In3.Eval(this))); return;   // MN, IN, MX
                case "NEG": WriteVar(b.Target, -x); return;
                // INC and DEC ignore the inputs and modify the Target's current value in place.
                case "INC": WriteVar(b.Target, ReadVar(b.Target) + 1); return;
                case "DEC": WriteVar(b.Target, ReadVar(b.Target) - 1); return;
                // The word operations work on x rounded and wrapped to 16 bits through ToWord;
                // WriteBoxWord then reads the result as INT (signed) or unsigned for any other
                // target.
                case "INV": WriteBoxWord(b, (short)~ToWord(x)); return;
                case "SHL": WriteBoxWord(b, (short)(ToWord(x) << (int)y)); return;
                // Shifting as ushort fills with zeros: 0x8000 SHR 1 gives 0x4000, not 0xC000.
                case "SHR": WriteBoxWord(b, (short)((ushort)ToWord(x) >> (int)y)); return;
                case "ROL": case "ROR":
                    // ROR by y is ROL by 16 - y, masked to 0..15. With n = 0, u >> 16 is 0, so the
                    // word comes back unchanged. ROL 0x8001 by 1 gives 0x0003.
                    int n = (cmd == "ROL" ? (int)y : 16 - (int)y) & 15;
                    ushort u = (ushort)ToWord(x);
                    WriteBoxWord(b, (short)(u << n | u >> (16 - n)));
                    return;
                case "SET_BF":
                case "RESET_BF":
                    S7Address a = b.Target.Address;
                    if (a == null) BoxError(b, "目标须为地址变量");
                    // Writes x bits, starting at the Target's bit address and counting upward; an
                    // x of 0 or less writes nothing.
                    for (int i = 0; i < (int)x; i++) _memory.WriteBit(a.Area, a.DbNumber, a.BitAddress + i, cmd == "SET_BF");
                    return;
                case "FILL":
                    S7Address f = b.Target.Address;
                    if (f == null) BoxError(b, "目标须为地址变量");
                    // The value is encoded once in the Target's type and repeated y times back to
                    // back; three DINTs at byte 10 land at bytes 10, 14 and 18.
                    byte[] cell = Encode(b.Target.Type, x);
                    for (int i = 0; i < (int)y; i++) _memory.Write(f.Area, f.DbNumber, (f.ByteOffset + i * cell.Length) * 8, cell.Length * 8, cell);
                    return;
                default:
                    // In1 and In2 are passed as already evaluated constants, and In3 as its
                    // expression. An unsupported command ends in CallFunc's "unsupported function"
                    // error.
                    var args = new List<LogicExpr>();
                    if (b.In1 != null) args.Add(new ConstExpr { Value = x });
                    if (b.In2 != null) args.Add(new ConstExpr { Value = y });
                    if (b.In3 != null) args.Add(b.In3);
                    WriteVar(b.Target, CallFunc(cmd, args, b.Line));
                    return;
            }
        }
        /// <summary>
        /// Always throws, which is why callers do not return after calling it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void BoxError(BoxStmt b, string why) { throw new LogicRunException("第 " + b.Line + " 行 " + b.Cmd + ": " + why); }
        /// <summary>16 位结果写入目标：按目标类型取值（WORD 无符号、INT 有符号）。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void WriteBoxWord(BoxStmt b, short w) { WriteVar(b.Target, Fit16(b.Target, w)); }

        // ---- 取整 ----
        /// <summary>四舍五入（中点远离 0）到整数。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static long ToInt64(double v) { return (long)Math.Round(v, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// ToInt64 rounds half away from zero (2.5 to 3, -2.5 to -3); the unchecked cast then keeps
        /// the low 16 bits, so 32768 becomes -32768.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static short ToWord(double v) { return unchecked((short)ToInt64(v)); }
        /// <summary>
        /// Keeps the low 32 bits of the rounded value, so 4294967295 becomes -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ToDWord(double v) { return unchecked((int)ToInt64(v)); }
        /// <summary>
        /// Narrowing to float loses precision: 0.1 is stored as about 0.100000001490116.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static float ToReal(double v) { return (float)v; }
        /// <summary>
        /// 类型转换 sf→df：浮点源到整数目标按 ROUND（中点取偶）并饱和到目标范围；整数之间按位宽截断；
        /// 目标 REAL 取单精度，LREAL 原值，BOOL 非 0 即 1。未知目标类型原样返回。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static double ConvertValue(string sf, string df, double v) {
            // Only an exact "REAL" or "LREAL" source rounds half to even and saturates:
            // REAL_TO_INT gives 2 for 2.5 and 32767 for 40000.0. An INT source of 40000 instead
            // wraps to -25536, and targets such as LREAL return the value unchanged.
            bool fromReal = sf == "REAL" || sf == "LREAL";
            switch (df)
            {
                case "BOOL": return v != 0 ? 1 : 0;
                case "BYTE": case "USINT": return fromReal ? RoundSat(v, 0, 255) : (byte)ToInt64(v);
                case "SINT": return fromReal ? RoundSat(v, -128, 127) : (sbyte)ToInt64(v);
                case "INT": return fromReal ? RoundSat(v, short.MinValue, short.MaxValue) : ToWord(v);
                case "WORD": case "UINT": return fromReal ? RoundSat(v, 0, ushort.MaxValue) : (ushort)ToWord(v);
                case "DINT": case "TIME": return fromReal ? RoundSat(v, int.MinValue, int.MaxValue) : ToDWord(v);
                case "DWORD": case "UDINT": return fromReal ? RoundSat(v, 0, uint.MaxValue) : (uint)ToDWord(v);
                case "REAL": return ToReal(v);
                default: return v;
            }
        }
        /// <summary>
        /// Rounds half to even first, then clamps: 300.5 for BYTE rounds to 300, which clamps to
        /// 255.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static double RoundSat(double v, double lo, double hi) { return Math.Min(hi, Math.Max(lo, Math.Round(v, MidpointRounding.ToEven))); }
        /// <summary>
        /// The same bits give -1 for an INT target and 65535 for WORD or any other target type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static double Fit16(LogicVar target, short w) { return target.Type == LogicVarType.Int ? w : (double)(ushort)w; }
        /// <summary>
        /// Reads by the variable's own name; the frame dictionary ignores case.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static double FrameValue(CallFrame frame, LogicVar v, double def) {
            double d;
            return frame.Locals.TryGetValue(v.Name, out d) ? d : def;
        }
        /// <summary>
        /// The top key is always present in _frames, because CallBlock inserts the frame before
        /// pushing its key. InstKey prefixes raw names the same way: "T1" stays "T1" at top level
        /// and becomes "Pump@P2/T1" inside that frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        CallFrame CurrentFrame() { return _frameStack.Count == 0 ? null : _frames[_frameStack[_frameStack.Count - 1]]; }
        /// <summary>实例键：在块内时带上当前帧（实例）的键，所以各 FB 实例的定时器、计数器、沿各自独立。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        string InstKey(string raw) { return _frameStack.Count == 0 ? raw : _frameStack[_frameStack.Count - 1] + "/" + raw; }
        /// <summary>
        /// 函数：ABS SQRT SIN COS TAN ASIN ACOS ATAN LN LOG EXP EXPT NEG TRUNC ROUND、MIN/MAX（不定个数）、
        /// LIMIT(MN,IN,MX)、SEL(G,IN0,IN1)、X_TO_Y 转换、TON/TOF(名,IN,PT毫秒)、CTU(名,CU,R,PV)、
        /// CTD(名,CD,LD,PV)、R_TRIG/F_TRIG(名,CLK)、SR(名,S1,R)/RS(名,S,R1)、RANDOM。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double CallFunc(string name, List<LogicExpr> args, int line) {
            // The first switch handles functions that need their argument list: instance names,
            // any argument count, or lazy evaluation. The remaining ones evaluate exactly one
            // argument, and any extra arguments are ignored.
            string f = (name ?? "").ToUpperInvariant();
            switch (f)
            {
                case "TON": return EvalTon(args, line, false);
                case "TOF": return EvalTon(args, line, true);
                case "CTU": return EvalCtu(args, line);
                case "CTD": return EvalCtd(args, line);
                case "R_TRIG": return EvalEdge(args, line, true);
                case "F_TRIG": return EvalEdge(args, line, false);
                case "SR":
                case "RS":
                    RequireArgs(f, args, 3, line);
                    string key = InstanceName(args, f, line);
                    // Both inputs are evaluated before the stored state is read, so input
                    // expressions with side effects run on every call.
                    bool s = args[1].Eval(this) != 0, r = args[2].Eval(this) != 0, q;
                    _bistables.TryGetValue(key, out q);
                    // SR 置位优先，RS 复位优先
                    q = f == "SR" ? s || (q && !r) : !r && (s || q);
                    _bistables[key] = q;
                    return q ? 1 : 0;
                // Ignores its arguments and returns a value in [0, 1).
                case "RANDOM": return _rng.NextDouble();
                case "MIN":
                case "MAX":
                    RequireArgs(f, args, 1, line);
                    double m = args[0].Eval(this);
                    for (int i = 1; i < args.Count; i++) m = f == "MIN" ? Math.Min(m, args[i].Eval(this)) : Math.Max(m, args[i].Eval(this));
                    return m;
                case "LIMIT":
                    RequireArgs(f, args, 3, line);
                    double mn = args[0].Eval(this), x = args[1].Eval(this), mx = args[2].Eval(this);
                    // When MN exceeds MX, the result is MX.
                    return Math.Min(Math.Max(x, mn), mx);
                case "SEL":
                    RequireArgs(f, args, 3, line);
                    double g = args[0].Eval(this), in0 = args[1].Eval(this), in1 = args[2].Eval(this);
                    return g != 0 ? in1 : in0;
                case "EXPT":
                    RequireArgs(f, args, 2, line);
                    double bas = args[0].Eval(this);
                    return Math.Pow(bas, args[1].Eval(this));
            }
            RequireArgs(f, args, 1, line);
            double v = args[0].Eval(this);
            switch (f)
            {
                case "ABS": return Math.Abs(v);
                case "SQRT": return Math.Sqrt(v);
                case "SIN": return Math.Sin(v);
                case "COS": return Math.Cos(v);
                case "TAN": return Math.Tan(v);
                case "ASIN": return Math.Asin(v);
                case "ACOS": return Math.Acos(v);
                case "ATAN": return Math.Atan(v);
                // No errors are raised here: LN of 0 gives negative infinity, and SQRT of a
                // negative gives NaN; these values then flow into the target.
                case "LN": return Math.Log(v);
                case "LOG": return Math.Log10(v);
                case "EXP": return Math.Exp(v);
                case "NEG": return -v;
                case "TRUNC": return Math.Truncate(v);
                case "ROUND": return Math.Round(v, MidpointRounding.ToEven);
            }
            // Conversions given as function names, such as DINT_TO_REAL, reuse ConvertValue with
            // the upper-cased type names.
            int conv = f.IndexOf("_TO_", StringComparison.Ordinal);
            if (conv > 0) return ConvertValue(f.Substring(0, conv), f.Substring(conv + 4), v);
            throw new LogicRunException("第 " + line + " 行: 不支持的函数: " + name);
        }

        /// <summary>读本地时间（当日毫秒，TIME_OF_DAY）写入目标变量，并返回它。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal double ReadSysTime(LogicVar target) {
            // Reads the local wall clock shifted by the virtual offset, so stepping moves the time
            // of day too. The value wraps at midnight: with a 5000 ms offset at 23:59:58 it
            // returns 3000.
            _sysTimeCalls++;
            double tod = Math.Floor(DateTime.Now.AddMilliseconds(_virtualOffsetMs).TimeOfDay.TotalMilliseconds);
            if (target != null) WriteVar(target, tod);
            return tod;
        }

        /// <summary>LREAL 提升：左操作数为浮点变量时给出它（本版本 REAL 非地址变量按 double 保存）。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool TryGetLRealVar(LogicVar left, LogicVar right, out LogicVar lvar) {
            // Returns left only when left is REAL and right is not; otherwise lvar is null and the
            // result is false.
            lvar = left.Type == LogicVarType.Real && right.Type != LogicVarType.Real ? left : null;
            return lvar != null;
        }

        /// <summary>
        /// Only a minimum count is checked, and a null list fails the same way as one that is too
        /// short.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RequireArgs(string name, List<LogicExpr> args, int count, int line) {
            if (args == null || args.Count < count) throw new LogicRunException("第 " + line + " 行: " + name + " 需要 " + count + " 个参数");
        }

        /// <summary>定时器/计数器/沿的名称：首参为文本或变量，在 FB 内按实例区分。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        string InstanceName(List<LogicExpr> args, string func, int line) {
            // Only a string literal or a variable reference is accepted, and a variable
            // contributes its key or name, not its value. Two calls with the same name in the same
            // scope therefore share one state.
            var s = args[0] as StringExpr;
            var v = args[0] as VarExpr;
            string raw = s != null ? s.Text : v != null ? (v.Var.Key ?? v.Var.Name) : null;
            if (string.IsNullOrEmpty(raw)) throw new LogicRunException("第 " + line + " 行: " + func + " 的第一个参数须为名称");
            return InstKey(raw);
        }
        /// <summary>TON：IN 接通计时，满 PT 毫秒 Q=1；TOF：IN 断开后计时，满 PT 毫秒前 Q 保持 1。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        double EvalTon(List<LogicExpr> args, int line, bool isTof) {
            // All three arguments are evaluated on every call, including the instance name check,
            // before any state is touched.
            RequireArgs(isTof ? "TOF" : "TON", args, 3, line);
            string key = InstanceName(args, isTof ? "TOF" : "TON", line);
            bool input = args[1].Eval(this) != 0;
            double pt = args[2].Eval(this), now = NowMs;
            TimerState t;
            // A new TOF starts with its elapsed time already at PT, so with IN off from the first
            // call Q stays 0 rather than pulsing.
            if (!_timers.TryGetValue(key, out t)) _timers[key] = t = new TimerState { LastTickMs = now, ElapsedMs = isTof ? pt : 0 };
            bool timing = isTof ? !input : input;
            // Elapsed time resets when not timing or when IN has just changed, then grows by clock
            // time and is capped at the current PT. Stepping at 100 ms with PT 250 and IN on gives
            // 0, 100, 200, then 250, so Q turns on at the fourth step, a little earlier if real
            // time also passes.
            t.ElapsedMs = !timing || input != t.LastInput ? 0 : Math.Min(pt, t.ElapsedMs + now - t.LastTickMs);
            t.LastTickMs = now;
            t.LastInput = input;
            return (isTof ? input || t.ElapsedMs < pt : input && t.ElapsedMs >= pt) ? 1 : 0;
        }
        /// <summary>CTU：CU 上升沿加 1，R 清零，Q = CV ≥ PV。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        double EvalCtu(List<LogicExpr> args, int line) {
            // R takes priority over CU, but LastCu is still updated while R is high, so releasing
            // R does not count a CU that stayed on.
            RequireArgs("CTU", args, 4, line);
            CounterState c = Counter(InstanceName(args, "CTU", line));
            bool cu = args[1].Eval(this) != 0, r = args[2].Eval(this) != 0;
            double pv = args[3].Eval(this);
            if (r) c.Count = 0;
            else if (cu && !c.LastCu) c.Count++;
            c.LastCu = cu;
            return c.Count >= pv ? 1 : 0;
        }
        /// <summary>CTD：LD 装入 PV，CD 上升沿减 1，Q = CV ≤ 0。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        double EvalCtd(List<LogicExpr> args, int line) {
            // LD takes priority and truncates PV toward zero (3.9 loads 3). Later CD edges can
            // push the count below zero, and Q stays 1 there.
            RequireArgs("CTD", args, 4, line);
            CounterState c = Counter(InstanceName(args, "CTD", line));
            bool cd = args[1].Eval(this) != 0, ld = args[2].Eval(this) != 0;
            double pv = args[3].Eval(this);
            if (ld) c.Count = (int)pv;
            else if (cd && !c.LastCd) c.Count--;
            c.LastCd = cd;
            return c.Count <= 0 ? 1 : 0;
        }
        /// <summary>
        /// A new counter starts at 0. CTU and CTD under the same name share one count, but each
        /// keeps its own edge memory.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        CounterState Counter(string key) {
            CounterState c;
            if (!_counters.TryGetValue(key, out c)) _counters[key] = c = new CounterState();
            return c;
        }
        /// <summary>
        /// The new CLK is stored on every call, so an edge is reported for exactly one call per
        /// transition.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        double EvalEdge(List<LogicExpr> args, int line, bool rising) {
            RequireArgs(rising ? "R_TRIG" : "F_TRIG", args, 2, line);
            string key = InstanceName(args, rising ? "R_TRIG" : "F_TRIG", line);
            bool clk = args[1].Eval(this) != 0, last;
            _edges.TryGetValue(key, out last);
            _edges[key] = clk;
            return (rising ? clk && !last : !clk && last) ? 1 : 0;
        }
        /// <summary>
        /// Later scans become no-ops, but variable access and the status methods keep working on
        /// the existing state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose() { lock (_sync) { _disposed = true; _running = false; } }

        /// <summary>换程序：运行状态全部清空（只清内容，不换实例）。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ResetState() {
            // Runs under the lock from SetProgram and SetLadderProgram, so replacing either
            // program clears the state of both. The scan count, running flag and virtual clock
            // offset are kept.
            _locals.Clear(); _timers.Clear(); _counters.Clear(); _edges.Clear(); _bistables.Clear();
            _probes.Clear(); _frames.Clear(); _lmem.Clear(); _frameStack.Clear();
            _lastError = null;
        }

        /// <summary>
        /// Per-call or per-instance parameter and static values, keyed case-insensitively so bound
        /// names in other letter cases reach the same entry.
        /// </summary>
        sealed class CallFrame { [MethodImpl(MethodImplOptions.NoInlining)] public CallFrame() { Locals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase); }
            public string BlockName = default(string);
            public Dictionary<string, double> Locals = default(Dictionary<string, double>);
        }

        /// <summary>
        /// ElapsedMs never exceeds the PT passed on the latest call; LastTickMs uses the NowMs time
        /// base, virtual offset included.
        /// </summary>
        sealed class TimerState { [MethodImpl(MethodImplOptions.NoInlining)] public TimerState() { }
            public double ElapsedMs = default(double);
            public double LastTickMs = default(double);
            public bool LastInput = default(bool);
        }

        /// <summary>
        /// Count is an int, so CTD loads PV truncated; LastCu and LastCd are the edge memories for
        /// count-up and count-down.
        /// </summary>
        sealed class CounterState { [MethodImpl(MethodImplOptions.NoInlining)] public CounterState() { }
            public int Count = default(int);
            public bool LastCu = default(bool);
            public bool LastCd = default(bool);
        }

        /// <summary>
        /// The stopwatch starts when the type is first used, which fixes the phase of every clock
        /// bit for the whole process.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static PlcRuntime() {
            _clock = Stopwatch.StartNew();
 }
    }
}
