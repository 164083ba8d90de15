/*
 * Holds the parsed form of the simulator's PLC logic: variables bound to S7 addresses, expression
 * nodes that evaluate to a double, and statement nodes that run against a PlcRuntime, which does
 * all reads, writes, calls and probe records. Every value travels as a double. A BOOL is 0 or 1,
 * integer bit operations go through PlcRuntime.ToDWord, and NaN marks a non-numeric operand.
 * Statement lists run through BlockStmt.Run, which checks the runtime's return flag before each
 * statement, so a ReturnStmt skips what follows. Runtime faults are thrown as LogicRunException
 * with a CpuErrors text, and parse problems are kept as LogicDiagnostic entries.
 */
namespace zenrelin.S7Simulator
{
    using System;
    using System.Collections.Generic;
    internal sealed class LogicVar
    {
        public string Name;
        // ── 地址本体（声明解析阶段一次定，运行路径只带引用） ──
        public S7Address Address;       // null ⇒ 非地址变量
        public LogicVarType Type;       // 未设 ⇒ Bool
        public string Key;
        public string Symbol;           // 符号名（地址表名称）
        public string Comment;
        // ── 命名空间解析标记 ──
        public bool DeclaredInVar;
        public bool IsFrameLocal;
        public string OwnerBlock;
        public int LOffset;
        public string Kind;
        /// <summary>地址文本（展示/日志用；运行路径只读 Address 引用）。</summary>
        public string AddressText => Address?.ToDisplay() ?? Key;
        /// <summary>类型名，如 INT。</summary>
        public string TypeName => Type.ToString().ToUpperInvariant();

        /// <summary>监视表一行作逻辑变量（符号 = 名称，注释 = 备注）；地址解析不了则为 null。</summary>
        public static LogicVar From(WatchItem w)
        {
            // A row whose address text does not parse yields null, so callers must skip null
            // results. Name falls back to the display form of the address, while Symbol keeps the
            // row's name as given, even when it is empty.
            if (!S7Address.TryParse(w.Address, out var a, out _)) return null;
            return new LogicVar { Name = string.IsNullOrEmpty(w.Name) ? a.ToDisplay() : w.Name, Symbol = w.Name, Comment = w.Remark,
                Address = a, Type = LogicTypes.Infer(w.DataType), Key = LogicTypes.Key(a) };
        }

        /// <summary>监视表一行的地址键（同 From 的 Key）；地址解析不了时为地址原文。</summary>
        public static string KeyForWatchAddress(WatchItem w)
        {
            // Gives the same key From would assign, so watch rows and logic variables can be
            // matched. When the address does not parse, the raw text stands in as the key.
            return S7Address.TryParse(w.Address, out var a, out _) ? LogicTypes.Key(a) : w.Address;
        }
    }

    /// <summary>解析阶段的确定诊断条目。</summary>
    internal sealed class LogicDiagnostic
    {
        public int Line;
        /// <summary>发生诊断的块名（跨块诊断区分来源）。</summary>
        public string BlockName;
        public string Message;
        public LogicDiagnostic(int line, string message) { Line = line; Message = message; }
        public LogicDiagnostic(int line, string blockName, string message) { Line = line; BlockName = blockName; Message = message; }
        public override string ToString() => "第 " + Line + " 行: " + Message
            + (string.IsNullOrEmpty(BlockName) ? "" : "（" + BlockName + "）");
    }

    internal abstract class LogicExpr
    {
        /// <summary>计算；运行时错误抛 LogicRunException。</summary>
        public abstract double Eval(PlcRuntime rt);
        public int Line;
    }

    internal sealed class ConstExpr : LogicExpr { public double Value; public override double Eval(PlcRuntime rt) => Value; }

    internal sealed class StringExpr : LogicExpr { public string Text; public override double Eval(PlcRuntime rt) => 0; }

    internal sealed class VarExpr : LogicExpr
    {
        public LogicVar Var;
        public override double Eval(PlcRuntime rt) => rt.ReadVar(Var);
    }

    internal sealed class UnaryExpr : LogicExpr
    {
        public string Op;   // "NEG" | "NOT"
        public LogicExpr Operand;
        /// <summary>
        /// NOT of a BOOL (0 or 1) is its logical negation, like AND/OR below; any other value gets
        /// the bitwise complement of its integer. NEG negates the double without a NaN check.
        /// </summary>
        public override double Eval(PlcRuntime rt)
        {
            if (Op != "NOT") return -Operand.Eval(rt);
            double v = Operand.Eval(rt);
            // For example, NOT 1 gives 0, but NOT 5 gives ~5, which is -6.
            return v == 0 || v == 1 ? 1 - v : ~PlcRuntime.ToDWord(v);
        }
    }

    internal sealed class BinaryExpr : LogicExpr
    {
        public string Op;   // "+ - * / DIV MOD ** = <> <= >= < > AND OR XOR & && ||"
        public LogicExpr Left, Right;
        // 置位时两侧操作数一律先求值。
        public bool EvaluateBoth;
        public override double Eval(PlcRuntime rt)
        {
            // Both sides are evaluated before the operator is looked at, so there is no
            // short-circuit. Side effects such as probe records happen on both sides.
            double a = Left.Eval(rt); double b = Right.Eval(rt);
            if (Op == "AND" || Op == "OR" || Op == "XOR")
            {
                // BOOL × BOOL 走 BOOL 代数；其余整型走位运算。
                bool aBool = a == 0 || a == 1, bBool = b == 0 || b == 1;
                if (aBool && bBool)
                    return Op == "AND" ? ((a == 1 && b == 1) ? 1 : 0)
                         : Op == "XOR" ? ((a != b) ? 1 : 0)
                         : ((a == 1 || b == 1) ? 1 : 0);
                // Reached when either side is not 0 or 1. For example, 6 AND 3 gives 2, and 2 AND
                // 1 also takes the bitwise path and gives 0.
                int x = PlcRuntime.ToDWord(a), y = PlcRuntime.ToDWord(b);
                return Op == "AND" ? (x & y) : Op == "OR" ? (x | y) : (x ^ y);
            }
            if (Op == "&&" || Op == "||")
            {
                // 非空文本与变量连接 → 运行时错误；纯数值不受影响。
                bool lTxt = Left is StringExpr ls && !string.IsNullOrEmpty(ls.Text);
                bool rTxt = Right is StringExpr rs && !string.IsNullOrEmpty(rs.Text);
                // The text test looks at the node types, not at the values. A StringExpr always
                // evaluates to 0, so a text operand would otherwise pass unnoticed.
                if ((lTxt || rTxt) && (Left is VarExpr || Right is VarExpr))
                    throw new LogicRunException(CpuErrors.RtCannotConcat);
                // For numbers, && packs both operands into bits. For example, 1 && 1 gives 3 and 1
                // && 0 gives 2. || always gives 1.
                return Op == "&&" ? (((int)a * 2) | (int)b) : 1;   // 数值参与时兜底
            }
            // 比较：非数值参与 → 类型不匹配
            if (Op == "=" || Op == "<>" || Op == "<" || Op == ">" || Op == "<=" || Op == ">=")
            {
                // NaN is the only double that is unequal to itself, so a != a detects a
                // non-numeric operand.
                if (a != a || b != b) throw new LogicRunException(CpuErrors.RtMismatchTypes); // NaN：非数值参与
                bool r;
                switch (Op)
                {
                    case "=": r = a == b; break;
                    case "<>": r = a != b; break;
                    case "<": r = a < b; break;
                    case ">": r = a > b; break;
                    case "<=": r = a <= b; break;
                    default: r = a >= b; break;
                }
                return r ? 1 : 0;
            }
            // 算术
            if (Op == "**") return Math.Pow(a, b);
            if (a != a || b != b) throw new LogicRunException(CpuErrors.RtMismatchTypes); // NaN：非数值参与算术
            // DIV rounds toward negative infinity: -7 DIV 2 = floor(-3.5) = -4.
            if (Op == "DIV") { if (b == 0) throw new LogicRunException(CpuErrors.RtZeroDivide); return Math.Floor(a / b); }
            // MOD is a floored remainder, so its sign follows the divisor: -7 MOD 2 = -7 - (-4 ×
            // 2) = 1.
            if (Op == "MOD") { if (b == 0) throw new LogicRunException(CpuErrors.RtZeroDivide); return a - Math.Floor(a / b) * b; }
            if (b == 0 && Op == "/") throw new LogicRunException(CpuErrors.RtZeroDivide);
            double r2 = Op == "+" ? a + b : Op == "-" ? a - b : Op == "*" ? a * b : a / b;
            // 自动类型提升：一侧为 DInt/DWord 常量且另一侧为 LReal 变量 → 按 LREAL 计算。
            LogicVar lvar = null;
            // Promotion needs an integral r2, two variable operands, exactly one of them a
            // non-address DInt/DWord (the != acts as XOR), and a hit from TryGetLRealVar.
            if (r2 == Math.Floor(r2)
                && Left is VarExpr le && Right is VarExpr rve
                && ((le.Var.Type == LogicVarType.DInt || le.Var.Type == LogicVarType.DWord) && le.Var.Address == null)
                    != ((rve.Var.Type == LogicVarType.DInt || rve.Var.Type == LogicVarType.DWord) && rve.Var.Address == null)
                && rt.TryGetLRealVar(le.Var, rve.Var, out lvar))
            {
                // 用目标变量真实类型读出 LREAL 值参与运算。
                // This reads the variable's current stored value with its declared type, so a NaN
                // in storage raises a type mismatch.
                double lRead = rt.ReadVar(lvar);
                if (lRead != lRead) throw new LogicRunException(CpuErrors.RtMismatchTypes);
                // cv is the operand on the DInt/DWord side. The stored LREAL value replaces the
                // other side's evaluated value.
                double cv = (le.Var.Type == LogicVarType.DInt || le.Var.Type == LogicVarType.DWord) ? a : b;
                return Op == "+" ? lRead + cv : Op == "-" ? lRead - cv : Op == "*" ? lRead * cv : lRead / cv;
            }
            // Real 变量与 DInt 地址变量运算 → 浮点结果。
            if (lvar != null || (r2 == Math.Floor(r2)
                && Left is VarExpr pl && pl.Var.Type == LogicVarType.Real && pl.Var.Address == null
                && Right is VarExpr pr && (pr.Var.Type == LogicVarType.DInt || pr.Var.Type == LogicVarType.DWord) && pr.Var.Address != null))
            {
                double ra = 0, rb = 0;
                if (lvar != null)
                {
                    ra = rt.ReadVar(lvar); rb = b;
                } else { ra = a; rb = b; }
                return Op == "+" ? ra + rb : Op == "-" ? ra - rb : Op == "*" ? ra * rb : ra / rb;
            }
            return r2;
        }
    }

    internal sealed class FuncExpr : LogicExpr
    {
        public string Name;
        public List<LogicExpr> Args = new List<LogicExpr>();
        public override double Eval(PlcRuntime rt) { return rt.CallFunc(Name, Args, Line); }
    }

    /// <summary>
    /// 系统时间函数：GET_DIAGNOSTIC / RD_LOC_T / RD_SYS_T。
    /// </summary>
    internal sealed class SysTimeFuncExpr : LogicExpr
    {
        public LogicVar Target;     // 首参地址必须是变量
        public override double Eval(PlcRuntime rt) { return rt.ReadSysTime(Target); }
    }

    internal sealed class ByteAccessExpr : LogicExpr
    {
        public LogicVar Var; public int ByteIndex;
        // 字节 0 为最低字节（x.%B0）。
        public override double Eval(PlcRuntime rt) { return ((long)rt.ReadVar(Var) >> (8 * ByteIndex)) & 0xFF; }
    }

    internal sealed class ReturnStmt : LogicStmt { public override void Exec(PlcRuntime rt){ rt.RequestReturn(); } }

    internal sealed class ByteAssignStmt : LogicStmt
    {
        public LogicVar Target; public int ByteIndex; public LogicExpr Value;
        public override void Exec(PlcRuntime rt)
        {
            int shift = 8 * ByteIndex;
            // This clears the target byte first, so only that byte changes. For example, target
            // 0x1234, byte 0 and value 0x1FF give 0x1200 | 0xFF = 0x12FF.
            long v = (long)rt.ReadVar(Target) & ~(0xFFL << shift);
            rt.WriteVar(Target, v | (((long)Value.Eval(rt) & 0xFF) << shift));
        }
    }

    internal sealed class SysBitExpr : LogicExpr
    {
        public string Name;
        public override double Eval(PlcRuntime rt) { return rt.SystemBit(Name); }
    }

    /// <summary>能流探针：取操作数（Negated 时取反）的能流，记入 Key 供监控显示。</summary>
    internal sealed class ProbeExpr : LogicExpr
    {
        public string Key; public LogicExpr Operand; public bool Negated;
        public override double Eval(PlcRuntime rt)
        {
            // Any nonzero operand counts as power flow. The value returned is the same one
            // recorded, so the monitor and the logic agree.
            double v = Operand.Eval(rt) != 0 ? 1 : 0;
            if (Negated) v = 1 - v;
            rt.SetProbe(Key, v);
            return v;
        }
    }

    /// <summary>能流取反（NOT 触点）：结果记入 Key 及它跨过的各格 Slots。</summary>
    internal sealed class NotFlowExpr : LogicExpr
    {
        public string Key; public LogicExpr Operand; public List<string> Slots;
        public override double Eval(PlcRuntime rt)
        {
            double v = Operand.Eval(rt) != 0 ? 0 : 1;
            // Key and Slots are both optional. Each slot gets the same negated value as Key.
            if (Key != null) rt.SetProbe(Key, v);
            if (Slots != null) foreach (var k in Slots) rt.SetProbe(k, v);
            return v;
        }
    }

    internal abstract class LogicStmt
    {
        public int Line;
        public abstract void Exec(PlcRuntime rt);
    }

    internal sealed class AssignStmt : LogicStmt
    {
        public LogicVar Target;
        public LogicExpr Value;
        /// <summary>
        /// The value is evaluated before the write, so the target may appear on its own right-hand
        /// side.
        /// </summary>
        public override void Exec(PlcRuntime rt) { rt.WriteVar(Target, Value.Eval(rt)); }
    }

    internal sealed class BoxStmt : LogicStmt
    {
        public string Cmd;     // MOVE | FILL | SET_BF | RESET_BF | ASSERT
        public string Src, Dst;
        public LogicVar Target;
        public LogicExpr In1, In2, In3;
        public override void Exec(PlcRuntime rt) { rt.ExecBox(this); }
    }

    internal sealed class IfStmt : LogicStmt
    {
        public LogicExpr Condition;
        public List<LogicStmt> ThenBody = new List<LogicStmt>();
        public List<LogicStmt> ElseBody = new List<LogicStmt>();
        /// <summary>
        /// Branches run through BlockStmt.Run, so a RETURN inside a branch also stops the remaining
        /// statements of that branch.
        /// </summary>
        public override void Exec(PlcRuntime rt) { BlockStmt.Run(rt, Condition.Eval(rt) != 0 ? ThenBody : ElseBody); }
    }

    internal sealed class BlockStmt : LogicStmt
    {
        public List<LogicStmt> Items = new List<LogicStmt>();
        public override void Exec(PlcRuntime rt) { Run(rt, Items); }
        /// <summary>顺序执行，RETURN 之后的语句不再执行。</summary>
        internal static void Run(PlcRuntime rt, List<LogicStmt> items)
        {
            foreach (var s in items)
            {
                // The flag is checked before each statement, not after. The statement that
                // requests the return still finishes, and the following ones are skipped.
                if (rt.ReturnRequested) return;
                s.Exec(rt);
            }
        }
    }

    /// <summary>
    /// Each bind holds a parameter name with either an input expression or a target variable, for
    /// handing to PlcRuntime.CallBlock.
    /// </summary>
    internal sealed class CallArgBind { public string Param; public LogicExpr Value; public LogicVar Target; }

    internal sealed class CallStmt : LogicStmt
    {
        public string Target;                 // FC/FB 名
        public string Instance;               // FB 的实例：调用处各有一个
        public LogicExpr Enable;
        public List<CallArgBind> Binds = new List<CallArgBind>();
        public override void Exec(PlcRuntime rt)
        {
            // A null Enable means the call is unconditional. Otherwise any nonzero value enables
            // the block call.
            if (Enable == null || Enable.Eval(rt) != 0) rt.CallBlock(Target, Line, Binds, Instance);
        }
    }

    /// <summary>扫描中的运行时错误：本次扫描中止并记录，下一周期照常执行。</summary>
    internal sealed class LogicRunException : Exception
    {
        public LogicRunException(string message) : base(message) { }
    }

    /// <summary>运行时错误文本。</summary>
    internal static class CpuErrors
    {
        /// <summary>
        /// These strings become LogicRunException messages, so they are the text users see for
        /// runtime errors.
        /// </summary>
        public const string RtZeroDivide = "除数为 0";
        public const string RtMismatchTypes = "非数值参与运算（类型不匹配）";
        public const string RtCannotConcat = "文本不能与变量连接";
    }

}
