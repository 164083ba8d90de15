using System;
using System.Collections.Generic;
using System.Globalization;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// Turns an LsProject plus externally supplied variables into a LogicCompileResult. Only
    /// Compile and the two OutKey overloads can be reached from outside this class; every other
    /// member is a private helper.
    /// </summary>
    internal static class LsCompiler
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static LogicCompileResult Compile(LsProject source, List<LogicVar> externalVars)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<LogicVar> WithDbMemberTypes(List<LogicVar> externalVars, List<LsDataBlock> dbs)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AddTo(Dictionary<string, List<LogicVar>> map, string key, LogicVar v) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CompileSections(List<LsSection> sections, Ctx ctx, string blockName) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CompileRungs(List<LsRung> rungs, Ctx ctx, int startR = 0) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Dictionary<string, LogicVar> BuildLocals(LsBlock b, LogicBlock lb)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicVarType ParseLocalType(string t)
        {
            return default(LogicVarType);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicVar ResolveLocal(Ctx ctx, string token)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicVar TryLocalArea(Ctx ctx, string token)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void TagBlock(List<LogicDiagnostic> list, int from, string blockName) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ValidateCalls(LogicProgram program, List<LogicDiagnostic> errors) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CheckCalls(LogicProgram program, BlockStmt body, List<LogicDiagnostic> errors, string blockName) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string OutKey(int rung, int outIdx)
        {
            return null;
        }

        /// <summary>
        /// This overload also takes a prefix string. Both overloads are internal, so code outside
        /// LsCompiler can build the same keys.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string OutKey(int rung, int outIdx, string prefix)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr AccStage(LogicExpr acc, int r, int s, LsStage stage, Ctx ctx, int line)
        {
            return null;
        }

        // -------------------- 块级处理 --------------------

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsBistableBox(LsOutput o) { return true; }

        // -------------------- 输出项求值 --------------------

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void EmitOutput(LsOutput o, int level, int line, LogicExpr outFlow, Ctx ctx, out LogicVar written, LogicExpr setFlow = null, LogicExpr resetFlow = null) { written = null; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr WidenBoxIn1(string cmd, LogicExpr e) { return null; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void EmitCall(LsOutput o, int line, LogicExpr outFlow, Ctx ctx) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool TrySystemBit(string token, out string sys)
        {
            sys = null;
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr BuildItemExpr(LsItem item, string edgeKey, Ctx ctx, int line)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string FirstRole(string t) { return null; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string SecondRole(string t) { return null; }

        /// <summary>形如 <c>13.5</c> 的纯数字指针常量。仅当总共有恰好
        /// 一个小数点、且小数点左右两边都是非空数字串 —— 避免把 <c>a.b</c> / <c>.5</c> / <c>13.5.1</c> 误判为常量。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsPointerConst(string s, out double v)
        {
            // An out parameter must be assigned on every path, so v is set first, and every false
            // return leaves it at 0.0.
            v = 0.0;
            // The shortest accepted form is one digit, a dot and one digit, as in "0.5", so
            // anything under three characters is rejected before searching.
            if (s == null || s.Length < 3) return false;
            int i = s.IndexOf('.');
            // i <= 0 rejects a leading dot (".5") and also the -1 returned when there is no dot. A
            // dot at the last index rejects "13.", and a second dot after i rejects "13.5.1".
            if (i <= 0 || i >= s.Length - 1 || s.IndexOf('.', i + 1) >= 0) return false;
            for (int k = 0; k < s.Length; k++)
            {
                // The single dot has already been checked, so only the other characters must be
                // digits.
                if (k == i) continue;
                // Only ASCII 0-9 pass. Signs, surrounding spaces, exponents and non-ASCII digits,
                // which NumberStyles.Float or char.IsDigit would accept, never reach TryParse.
                if (s[k] < '0' || s[k] > '9') return false;
            }
            // InvariantCulture fixes '.' as the decimal separator whatever the machine's locale,
            // so "13.5" gives v = 13.5.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr BuildBoxIn(string token, Ctx ctx, int line, string role)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr BuildOperand(string token, Ctx ctx, int line, string role)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicVar ResolveOutput(LsOutput o, Ctx ctx, int line)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicVar MakeScratch(Ctx ctx, int line)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicVar ResolveCallTarget(string token, Ctx ctx, int line, string param)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Register(LogicVar v, Ctx ctx) { }

        /// <summary>
        /// Mutable state handed to every helper that takes a Ctx parameter. It is a private nested
        /// class, so it never leaves LsCompiler.
        /// </summary>
        private sealed class Ctx
        {
            public List<LogicVar> External;
            public LogicProgram Program;
            public Dictionary<string, LogicVar> Seen;
            public List<LogicDiagnostic> Errors;
            public List<LogicDiagnostic> Warnings;
            public BlockStmt Body;
            public string KeyPrefix;
            public string BlockName;
            public Dictionary<string, LogicVar> Locals;
            public LsProject Source;
            public LogicBlock TargetBlock;
            public Dictionary<int, int> SecOfLine;

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public int SecNoOf(int line)
            {
                return 0;
            }

            public int ScratchSeq;
            public int BoxNoOut;
            public int BoxNoIn;

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public Ctx() { }
        }
    }
}
