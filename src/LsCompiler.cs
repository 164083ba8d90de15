/*
 * Compiles an LsProject's ladder and SCL sections into a LogicProgram of blocks whose statements
 * the runtime executes. Compile builds every LogicBlock and its interface variables first. It then
 * compiles each block's sections into that block's Body: ladder rungs go through CompileRungs,
 * AccStage and EmitOutput, and SCL text goes to SclXmlCompiler. Operands are resolved by
 * BuildBoxIn, BuildOperand and ResolveVar, looking first at the block's locals and then at
 * external variables, and each global they resolve to is registered once in the program's variable
 * table. All per-block state lives in one Ctx, so its Body, Locals, TargetBlock and block name are
 * switched together before each block is compiled, and diagnostics collect in its lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace zenrelin.S7Simulator
{
    internal static class LsCompiler
    {
        /// <summary>
        /// 每个块编成一个 LogicBlock：工程自身的区段是主块（名 MainLabel()），Blocks 里的 OB/FB/FC 各一块。
        /// 运行时只执行程序体，所以程序体依次调用主块和其余 OB。块内行号跨区段连续：梯形图区段每个梯级占一行，
        /// SCL 区段占其文本的行数；诊断带行号与块名。外部变量（监视表）按名或地址引用，DB 成员名为“DB名.成员”。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static LogicCompileResult Compile(LsProject source, List<LogicVar> externalVars)
        {
            // The program's variable table starts empty and is filled by Register as operands
            // resolve.
            var program = new LogicProgram { Vars = new List<LogicVar>(), Body = new BlockStmt(), Blocks = new List<LogicBlock>() };
            // External includes the DB members added by WithDbMemberTypes, so a DB member name
            // resolves like any monitor-table variable.
            var ctx = new Ctx { Program = program, Source = source, External = WithDbMemberTypes(externalVars, source.DataBlocks) };
            // Seen is seeded with each external variable by key; when two share a key the first
            // one listed wins, and Register later adds resolved variables whose key is not present
            // yet.
            foreach (var v in ctx.External)
                if (v.Key != null && !ctx.Seen.ContainsKey(v.Key)) ctx.Seen[v.Key] = v;
            // 先建全部块及其接口（调用按名查块、形参方向取自被调块），再编各块的程序体。
            string main = source.MainLabel();
            var todo = new List<(LogicBlock Block, List<LsSection> Sections, Dictionary<string, LogicVar> Locals)>();
            if (source.Sections != null && source.Sections.Count > 0)
            {
                // The main block is an FC when its label begins with FC and an OB otherwise;
                // either way the program body calls it first at the end of Compile.
                var mb = new LogicBlock { Name = main, Type = main.StartsWith("FC") ? "FC" : "OB" };
                // The main block's interface comes from the project-level LocalVars, wrapped in a
                // temporary LsBlock so BuildLocals can read it.
                todo.Add((mb, source.Sections, BuildLocals(new LsBlock { LocalVars = source.LocalVars }, mb)));
            }
            if (source.Blocks != null)
                foreach (var b in source.Blocks)
                {
                    if (string.IsNullOrEmpty(b.Name)) { ctx.Errors.Add(new LogicDiagnostic(0, "块没有名称")); continue; }
                    b.NormalizeSections();
                    var lb = new LogicBlock { Name = b.Name, Type = LsBlock.NormalizeType(b.Type), Impl = b.Impl };
                    // The list is copied so that appending the Impl section below does not alter
                    // the LsBlock's own Sections.
                    var sections = new List<LsSection>(b.Sections);
                    // A block's Impl text becomes one extra SCL section after its other sections,
                    // so its line numbers continue from theirs.
                    if (!string.IsNullOrEmpty(b.Impl)) sections.Add(new LsSection { Name = "程序区", SclSource = b.Impl });
                    todo.Add((lb, sections, BuildLocals(b, lb)));
                }
            foreach (var t in todo)
            {
                // A duplicate name is reported, but the block is still added; the error alone is
                // enough to keep Program from being returned.
                if (program.Blocks.Exists(x => string.Equals(x.Name, t.Block.Name, StringComparison.OrdinalIgnoreCase)))
                    ctx.Errors.Add(new LogicDiagnostic(0, t.Block.Name, "块名重复: " + t.Block.Name));
                program.Blocks.Add(t.Block);
            }
            foreach (var t in todo)
            {
                // Ctx describes one block at a time: the target block, its name for keys and
                // scratch names, and its locals must all be switched before its sections compile.
                ctx.TargetBlock = t.Block; ctx.BlockName = t.Block.Name; ctx.Locals = t.Locals;
                // Body is replaced so that every statement appended through ctx.Body lands in this
                // block.
                ctx.Body = t.Block.Body = new BlockStmt();
                // Section numbers are counted per block, so the line-to-section map is emptied
                // before this block fills it again.
                ctx.SecOfLine.Clear();
                // Recording the counts lets TagBlock stamp only the diagnostics raised while this
                // block compiled.
                int e0 = ctx.Errors.Count, w0 = ctx.Warnings.Count;
                CompileSections(t.Sections, ctx, t.Block.Name);
                TagBlock(ctx.Errors, e0, t.Block.Name);
                TagBlock(ctx.Warnings, w0, t.Block.Name);
            }
            // The scan order is the main block first, then every other OB in declaration order;
            // other FB and FC blocks run only when called.
            if (program.FindBlock(main) != null) program.Body.Items.Add(new CallStmt { Target = main });
            foreach (var lb in program.Blocks)
                if (lb.Type == "OB" && !string.Equals(lb.Name, main, StringComparison.OrdinalIgnoreCase)) program.Body.Items.Add(new CallStmt { Target = lb.Name });
            // Calls are checked only after all bodies exist, because a block may call one that is
            // compiled later and SCL sections can add locals to a block.
            ValidateCalls(program, ctx.Errors);
            bool ok = ctx.Errors.Count == 0;
            // On any error Program is null, while both diagnostic lists are still returned.
            return new LogicCompileResult { Success = ok, Program = ok ? program : null, Errors = ctx.Errors, Warnings = ctx.Warnings };
        }

        /// <summary>
        /// 外部变量加上各 DB 的成员（名为“DB名.成员”，无名 DB 用 DB号）；外部变量落在成员地址上时取成员的类型。
        /// 串、数组、结构成员在本版本没有对应的变量类型，不列出。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<LogicVar> WithDbMemberTypes(List<LogicVar> externalVars, List<LsDataBlock> dbs)
        {
            var list = new List<LogicVar>();
            // The result is a new list, so replacing entries below leaves the caller's list
            // untouched.
            if (externalVars != null) list.AddRange(externalVars);
            if (dbs == null) return list;
            // byKey groups the external variables by address key, so a DB member can find the
            // monitor entries that point at its address.
            var byKey = new Dictionary<string, List<LogicVar>>();
            foreach (var v in list) AddTo(byKey, v.Key, v);
            foreach (var db in dbs)
                if (db != null && db.Members != null)
                    foreach (var m in db.Members)
                    {
                        // A null member type becomes an empty string, which ParseLocalType maps to
                        // DInt.
                        string t = (m.Type ?? "").ToUpperInvariant();
                        if (t == "S7STRING" || t == "ARRAY" || t == "STRUCT") continue;
                        var type = ParseLocalType(t);
                        // BOOL 成员的位置写在 addr（DB2.0.4），其余在 off。
                        int off = m.Offset, bit = m.Bit;
                        string[] parts = (m.Address ?? "").Split('.');
                        // A BOOL with address DB2.0.4 splits into three parts and gives byte 0,
                        // bit 4; an address of any other shape keeps Offset and Bit.
                        if (type == LogicVarType.Bool && parts.Length == 3) { int.TryParse(parts[1], out off); int.TryParse(parts[2], out bit); }
                        var a = new S7Address { Area = PlcMemory.AreaDB, DbNumber = db.Number, ByteOffset = off, BitIndex = bit };
                        string key = LogicTypes.Key(a);
                        List<LogicVar> same;
                        // Each external variable with this key is replaced by a copy that keeps
                        // its name, address, key, symbol and comment but takes the member's type.
                        if (byKey.TryGetValue(key, out same))
                            foreach (var v in same)
                                list[list.IndexOf(v)] = new LogicVar { Name = v.Name, Address = v.Address, Type = type, Key = v.Key, Symbol = v.Symbol, Comment = v.Comment };
                        // The member itself is also added under its own name: for example, a
                        // member of the unnamed DB 5 becomes DB5 followed by a dot and the member
                        // name.
                        list.Add(new LogicVar { Name = (string.IsNullOrEmpty(db.Name) ? "DB" + db.Number : db.Name) + "." + m.Name, Address = a, Type = type, Key = key });
                    }
            return list;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AddTo(Dictionary<string, List<LogicVar>> map, string key, LogicVar v)
        {
            // Variables without a key cannot be matched to a DB address, so they are left out of
            // the map.
            if (key == null) return;
            List<LogicVar> l;
            if (!map.TryGetValue(key, out l)) map[key] = l = new List<LogicVar>();
            l.Add(v);
        }

        /// <summary>梯形图区段逐梯级编译；SCL 区段交给 SclXmlCompiler（文本前补足已用的行，行号即块内行号）。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CompileSections(List<LsSection> sections, Ctx ctx, string blockName)
        {
            // line counts the block lines used by earlier sections, so each section's first line
            // is line plus one.
            int line = 0;
            for (int s = 0; s < sections.Count; s++)
            {
                var sec = sections[s];
                // A null section takes no lines and shifts nothing.
                if (sec == null) continue;
                if (sec.IsScl)
                {
                    // Splitting on newlines gives the section's line count: text with two newline
                    // characters spans 3 lines, and a trailing newline adds one more.
                    int n = sec.SclSource.Split('\n').Length;
                    for (int k = 1; k <= n; k++) ctx.SecOfLine[line + k] = s;
                    // The SCL compiler gets the block's locals, the external variables and the
                    // globals registered by earlier sections, all in one list.
                    var vars = new List<LogicVar>(ctx.Locals.Values);
                    vars.AddRange(ctx.External);
                    vars.AddRange(ctx.Program.Vars);
                    List<string> errors; List<LogicVar> met;
                    var body = SclXmlCompiler.Compile(new string('\n', line) + sec.SclSource, blockName, null, vars, out errors, out met);
                    foreach (var e in errors)
                    {
                        var m = Regex.Match(e, @"^第 (\d+) 行: (.*)$");
                        // A message that starts with a line number keeps that number and only the
                        // text after it; any other message is pinned to the section's first line.
                        ctx.Errors.Add(m.Success ? new LogicDiagnostic(int.Parse(m.Groups[1].Value), m.Groups[2].Value) : new LogicDiagnostic(line + 1, e));
                    }
                    // 文本里遇到的地址进变量表；VAR_TEMP 声明的变量是块帧里的局部变量。
                    foreach (var v in met)
                        if (v.Address != null) Register(v, ctx);
                        else if (v.Kind == "LOCAL") { v.Kind = "Static"; v.IsFrameLocal = true; v.OwnerBlock = blockName; ctx.TargetBlock.LocalVars.Add(v); }
                    // The compiled section goes into Body as one nested statement, after
                    // everything earlier sections produced.
                    ctx.Body.Items.Add(body);
                    line += n;
                }
                else if (sec.Rungs != null)
                {
                    for (int k = 1; k <= sec.Rungs.Count; k++) ctx.SecOfLine[line + k] = s;
                    // SecOfLine is filled before this call because CompileRungs reads it to build
                    // its key prefix.
                    CompileRungs(sec.Rungs, ctx, line);
                    line += sec.Rungs.Count;
                }
            }
        }

        /// <summary>
        /// 一个梯级：能流从左母线（1）起，逐级与本级并联元件之或相与；节点串联 From..To 在 To 级之后并入
        /// （From 级之前的能流与其元件串联之积）。能流存入一个暂存位，各输出依次取用：主输出与并联分支取梯级能流，
        /// Chain 里的输出接前一输出（前一输出为 relay 时取其结果，如定时器的 Q，否则取其能流）。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CompileRungs(List<LsRung> rungs, Ctx ctx, int startR = 0)
        {
            // The prefix is built once per section from the section number of its first rung;
            // section 1 of block OB1 gives OB1/1/ for probe and edge keys.
            ctx.KeyPrefix = ctx.BlockName + "/" + ctx.SecNoOf(startR + 1) + "/";
            for (int r = 0; r < rungs.Count; r++)
            {
                var rung = rungs[r];
                // line is the rung's block line number, used in diagnostics, scratch names and
                // edge keys.
                int line = startR + r + 1;
                var stages = rung == null || rung.Stages == null ? new List<LsStage>() : rung.Stages;
                // 空梯级（新建块的首行）：无元件、一个无地址的线圈
                if (rung == null || rung.Out == null || stages.Count == 0 && rung.OutputCount == 1 && rung.Out.T == "coil" && string.IsNullOrEmpty(rung.Out.A)) continue;
                var spans = rung.Spans ?? new List<LsSpan>();
                // Spans are range-checked up front; an invalid span is reported here, and the
                // guard in the stage loop then never ORs it in.
                foreach (var sp in spans)
                    if (sp.From < 0 || sp.To < sp.From || sp.To >= stages.Count)
                        ctx.Errors.Add(new LogicDiagnostic(line, "节点串联的梯级范围无效: " + sp.From + ".." + sp.To));
                int extra = stages.Count;   // 节点串联与输出前置梯级的元件在边沿键里的级号
                // The flow starts as constant 1 for the left rail, so the first stage ANDs its
                // contacts with true.
                LogicExpr acc = new ConstExpr { Value = 1 };
                // before holds the stored flow entering each stage where a span begins, keyed by
                // that stage.
                var before = new Dictionary<int, LogicExpr>();
                for (int s = 0; s < stages.Count; s++)
                {
                    // Storing the flow before a span's From stage lets both the main path and the
                    // span branch read one scratch bit instead of repeating the expression.
                    if (spans.Exists(sp => sp.From == s)) before[s] = acc = Snap(acc, ctx, line);
                    acc = AccStage(acc, r, s, stages[s], ctx, line);
                    foreach (var sp in spans)
                    {
                        // A span joins only at its To stage, and only when its From stage has
                        // already been stored.
                        if (sp.To != s || sp.From < 0 || sp.From > s) continue;
                        LogicExpr b = before[sp.From];
                        // Span items are numbered from the stage count upward, so their edge keys
                        // stay apart from those of the real stages.
                        if (sp.Items != null) foreach (var it in sp.Items) b = AccStage(b, r, extra++, LsStage.Single(it), ctx, line);
                        // With stages A, B, C and a span 1..2 holding X: stage 0 gives 1 AND A,
                        // stored as S, and after stage 2 the flow is (S AND B AND C) OR (S AND X).
                        acc = new BinaryExpr { Op = "OR", Left = acc, Right = b };
                    }
                }
                // The rung flow is stored once; inFlow then tracks the flow of the most recent
                // output for chained outputs.
                LogicExpr flow = Snap(acc, ctx, line), inFlow = flow;
                // written holds the result variable of the last output that produced one, such as
                // a timer's Q scratch bit.
                LogicVar written = null;
                var outs = new List<LsOutput> { rung.Out };
                if (rung.Chain != null) outs.AddRange(rung.Chain);
                // Outputs are numbered Out 0, then Chain, then Parallel; chainEnd marks where the
                // parallel outputs begin.
                int chainEnd = outs.Count;
                if (rung.Parallel != null) outs.AddRange(rung.Parallel);
                for (int k = 0; k < outs.Count; k++)
                {
                    var o = outs[k];
                    if (o == null) continue;
                    // Out and the parallel outputs take the rung flow. A chained output takes the
                    // previous output's result variable when that output is a relay that wrote
                    // one; otherwise it takes the latest stored output flow.
                    LogicExpr f = k == 0 || k >= chainEnd ? flow : outs[k - 1] != null && outs[k - 1].R == "relay" && written != null ? new VarExpr { Var = written } : inFlow;
                    // Per-output conditions are ANDed stage by stage, numbered with extra like
                    // span items.
                    if (o.Cond != null) foreach (var st in o.Cond) f = AccStage(f, r, extra++, st, ctx, line);
                    // A non-empty B is ANDed in as one more operand.
                    if (!string.IsNullOrEmpty(o.B)) f = new BinaryExpr { Op = "AND", Left = f, Right = BuildOperand(o.B, ctx, line, SecondRole(o.T)) };
                    // The final flow is stored so that a chained successor can read it as inFlow.
                    inFlow = f = Snap(f, ctx, line);
                    // The probe tags this output's flow with a key such as OB1/0/2.1.
                    EmitOutput(o, k, line, new ProbeExpr { Key = OutKey(r, k, ctx.KeyPrefix), Operand = f }, ctx, out written);
                }
            }
        }

        /// <summary>表达式不是变量或常量时先存入暂存位，之后只读暂存位（沿触点等每次扫描只求值一次）。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr Snap(LogicExpr e, Ctx ctx, int line)
        {
            // Variables and constants are cheap to read again, so they pass through without a
            // scratch bit.
            if (e is VarExpr || e is ConstExpr) return e;
            var v = MakeScratch(ctx, line);
            // The assignment is appended to Body now, so it runs before any statement that later
            // reads the returned variable.
            ctx.Body.Items.Add(new AssignStmt { Target = v, Value = e, Line = line });
            return new VarExpr { Var = v };
        }

        /// <summary>块接口变量：块帧里的局部变量；Temp 在块的 L 栈里，未给偏移的依次排放。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Dictionary<string, LogicVar> BuildLocals(LsBlock b, LogicBlock lb)
        {
            // Names match case-insensitively, so #Start and #start find the same local.
            var map = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
            lb.LocalVars = new List<LogicVar>();
            // next is the first free L-stack byte for Temps declared without an offset.
            int next = 0;
            if (b.LocalVars != null)
                foreach (var v in b.LocalVars)
                {
                    if (v == null || string.IsNullOrEmpty(v.Name)) continue;
                    // Key is the block name, a dot and the variable name, so equal names in
                    // different blocks get different keys.
                    var lv = new LogicVar { Name = v.Name, Type = ParseLocalType(v.Type), Comment = v.Comment, DeclaredInVar = true, IsFrameLocal = true, OwnerBlock = lb.Name, Key = lb.Name + "." + v.Name };
                    switch (LsLocalVar.NormalizeKind(v.Kind))
                    {
                        case "VAR_OUTPUT": lv.Kind = "Output"; break;
                        case "VAR_IN_OUT": lv.Kind = "InOut"; break;
                        case "VAR_TEMP": lv.Kind = "Temp"; break;
                        case "CONSTANT": lv.Kind = "Static"; break;
                        // CONSTANT is treated as Static, and any other normalised kind becomes
                        // Input.
                        default: lv.Kind = "Input"; break;
                    }
                    if (lv.Kind == "Temp")
                    {
                        // An LOffset of zero counts as unset. With next at 0, an unplaced Temp
                        // lands at 0 and next moves past its width; a Temp declared at 10 moves
                        // next to 10 plus its width, so later unplaced Temps follow it.
                        lv.LOffset = v.LOffset > 0 ? v.LOffset : next;
                        next = lv.LOffset + PlcRuntime.Width(lv.Type);
                    }
                    lb.LocalVars.Add(lv);
                    // Every declaration goes into the block's LocalVars, but only the first one
                    // with a given name can be found by name.
                    if (!map.ContainsKey(v.Name)) map[v.Name] = lv;
                }
            return map;
        }

        /// <summary>S7 类型名 → 变量类型；DINT、TIME（毫秒）及未列出的类型按 32 位整数。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static LogicVarType ParseLocalType(string t)
        {
            // Null or blank type names fall to the default and become DInt.
            switch ((t ?? "").Trim().ToUpperInvariant())
            {
                case "BOOL": return LogicVarType.Bool;
                case "BYTE": case "USINT": case "CHAR": return LogicVarType.Byte;
                case "WORD": case "UINT": return LogicVarType.Word;
                case "INT": case "SINT": return LogicVarType.Int;
                case "DWORD": case "UDINT": return LogicVarType.DWord;
                case "REAL": return LogicVarType.Real;
                case "LREAL": return LogicVarType.LReal;
                default: return LogicVarType.DInt;
            }
        }

        /// <summary>#名 或 名：块接口变量；L 区地址（L0.0、LB2、LW4、LD8）：该字节处的 Temp。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicVar ResolveLocal(Ctx ctx, string token)
        {
            // A leading # is dropped before the lookup, so #Speed and Speed name the same local; a
            // name that is not found is then tried as an L-area address.
            string n = token.StartsWith("#") ? token.Substring(1) : token;
            LogicVar v;
            return ctx.Locals != null && ctx.Locals.TryGetValue(n, out v) ? v : TryLocalArea(ctx, n);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicVar TryLocalArea(Ctx ctx, string token)
        {
            // The width letter and the bit suffix are accepted but not used: LW4, LB4 and L4.3 all
            // look for the Temp at byte 4.
            var m = Regex.Match(token, @"^L[BWD]?(\d+)(\.[0-7])?$", RegexOptions.IgnoreCase);
            if (!m.Success || ctx.TargetBlock == null) return null;
            int off = int.Parse(m.Groups[1].Value);
            // Only Temps are searched, and the offset must equal a Temp's start; an address inside
            // a Temp finds nothing.
            return ctx.TargetBlock.LocalsOf("Temp").Find(v => v.LOffset == off);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void TagBlock(List<LogicDiagnostic> list, int from, string blockName)
        {
            for (int i = from; i < list.Count; i++)
                if (list[i].BlockName == null) list[i].BlockName = blockName;
        }

        /// <summary>每个调用的块须存在，实参名须是被调块的形参。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ValidateCalls(LogicProgram program, List<LogicDiagnostic> errors)
        {
            // Only block bodies are walked; the calls in program.Body name blocks that were taken
            // from program.Blocks.
            foreach (var b in program.Blocks) CheckCalls(program, b.Body, errors, b.Name);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CheckCalls(LogicProgram program, BlockStmt body, List<LogicDiagnostic> errors, string blockName)
        {
            foreach (var s in body.Items)
            {
                var c = s as CallStmt;
                var i = s as IfStmt;
                // Nested blocks and both branches of an IfStmt are searched, so calls inside
                // conditional code are checked too.
                if (s is BlockStmt) CheckCalls(program, (BlockStmt)s, errors, blockName);
                else if (i != null) { CheckCalls(program, new BlockStmt { Items = i.ThenBody }, errors, blockName); CheckCalls(program, new BlockStmt { Items = i.ElseBody }, errors, blockName); }
                else if (c != null)
                {
                    var target = program.FindBlock(c.Target);
                    // A missing target ends the check for that call, since its parameters cannot
                    // be looked up.
                    if (target == null) { errors.Add(new LogicDiagnostic(c.Line, blockName, "调用的块不存在: " + c.Target)); continue; }
                    foreach (var bind in c.Binds)
                        if (target.FindLocal(bind.Param) == null) errors.Add(new LogicDiagnostic(c.Line, blockName, "块 " + target.Name + " 没有形参: " + bind.Param));
                }
            }
        }

        /// <summary>能流探针键：梯级号（区段内，自 0 起）.输出号（Out 0，Chain 1..，Parallel 随后，同 LsRung.OutputAt）。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string OutKey(int rung, int outIdx)
        {
            return rung + "." + outIdx;
        }

        /// <summary>
        /// This overload also takes a prefix string. Both overloads are internal, so code outside
        /// LsCompiler can build the same keys. Compile's probes use the prefix 块名/区段号/ (区段号
        /// 自 0 起), e.g. "OB1/0/2.1" for block OB1, section 0, rung 2, output 1.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string OutKey(int rung, int outIdx, string prefix)
        {
            return prefix + OutKey(rung, outIdx);
        }

        /// <summary>一级：本级各元件并联（触点之或与来流相与；NOT 取来流之反；导线即来流）。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr AccStage(LogicExpr acc, int r, int s, LsStage stage, Ctx ctx, int line)
        {
            // A missing or empty stage acts as a plain wire and passes the flow unchanged.
            if (stage == null || stage.Items == null || stage.Items.Count == 0) return acc;
            LogicExpr contacts = null, result = null;
            for (int i = 0; i < stage.Items.Count; i++)
            {
                var item = stage.Items[i];
                string t = (item.T ?? "").ToLowerInvariant();
                if (t == "not")
                {
                    var nf = new NotFlowExpr { Operand = acc };
                    // A NOT item inverts the flow entering the stage, not the contacts, and is
                    // ORed with the stage's other items.
                    result = result == null ? (LogicExpr)nf : new BinaryExpr { Op = "OR", Left = result, Right = nf };
                    continue;
                }
                // A wire item is constant 1, so it passes the incoming flow. Each contact's edge
                // key is the prefix plus rung, stage and item, as in OB1/0/2:1:0, so each p or n
                // contact gets a distinct key.
                var c = t == "wire" ? new ConstExpr { Value = 1 } : BuildItemExpr(item, ctx.KeyPrefix + r + ":" + s + ":" + i, ctx, line);
                contacts = contacts == null ? c : new BinaryExpr { Op = "OR", Left = contacts, Right = c };
            }
            if (contacts != null)
            {
                LogicExpr and = new BinaryExpr { Op = "AND", Left = acc, Right = contacts };
                // A stage with contacts X, Y and one NOT item gives (acc AND (X OR Y)) OR NOT acc.
                result = result == null ? and : new BinaryExpr { Op = "OR", Left = and, Right = result };
            }
            // result is not null here, because every item of a non-empty stage adds either a
            // contact or a NOT term.
            return result;
        }

        // -------------------- 块级处理 --------------------

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsBistableBox(LsOutput o)
        {
            // The test is on the call name in A, ignoring case and surrounding spaces.
            string fn = (o.A ?? "").Trim().ToUpperInvariant();
            return fn == "SR" || fn == "RS";
        }

        // -------------------- 输出项求值 --------------------

        /// <summary>
        /// 一个输出（outFlow 为其能流；P=1/2 时取能流的上升/下降沿）：
        /// coil 线圈 A := 能流；ro_bool 取反线圈；set/rset 能流为 1 时置位/复位 A；
        /// mog 能流为 1 时把常量 C 传送到 D（无 D 时到 A）；
        /// cmd 能流为 1 时执行 Cmd：copy D:=Src、inc/dec D±1、mul/div/mod D:=D 运算 Src、sqrt D:=SQRT(Src)、
        /// fill 从 D 起 C 个元素填 Src（D 为 Dst，无则 A）；cmd 的 call 与 call 同；
        /// call 调用 A：TON/TOF/CTU/CTD/R_TRIG/F_TRIG/SR/RS 为 IEC 指令——第一个实参是实例名（文本或变量，如 T1、#t1），
        /// 其余实参按名取 PT（毫秒或 T#）、PV、R、LD、R1，Q 可接一个 BOOL 变量，指令的 Q 即 written（后接输出的能流）；
        /// 其它名为 FB/FC 调用（EmitCall）。un 不支持，跳过并警告。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void EmitOutput(LsOutput o, int level, int line, LogicExpr outFlow, Ctx ctx, out LogicVar written)
        {
            // written stays null for every output except the IEC instruction calls, which is why
            // chained outputs after anything else fall back to the stored flow.
            written = null;
            string t = (o.T ?? "").ToLowerInvariant(), cmd = (o.Cmd ?? "").ToLowerInvariant();
            // The edge key uses block line and output index, as in OB1/0/L3.0, which differs in
            // form from the colon-separated contact keys.
            string edgeKey = ctx.KeyPrefix + "L" + line + "." + level;
            // P 1 wraps the flow in R_TRIG and P 2 in F_TRIG; any other P leaves the flow as it
            // is.
            LogicExpr f = o.P == 1 || o.P == 2 ? new FuncExpr { Name = o.P == 1 ? "R_TRIG" : "F_TRIG", Args = { new StringExpr { Text = edgeKey }, outFlow }, Line = line } : outFlow;
            LogicVar v;
            // A cmd output whose Cmd is call is routed to the call case, so it behaves exactly
            // like a call output.
            switch (t == "cmd" && cmd == "call" ? "call" : t)
            {
                case "coil":
                case "ro_bool":
                    if ((v = ResolveOutput(o, ctx, line)) != null)
                        ctx.Body.Items.Add(new AssignStmt { Target = v, Value = t == "coil" ? f : new UnaryExpr { Op = "NOT", Operand = f }, Line = line });
                    return;
                case "set":
                case "rset":
                    if ((v = ResolveOutput(o, ctx, line)) != null)
                        ctx.Body.Items.Add(new IfStmt { Condition = f, ThenBody = { new AssignStmt { Target = v, Value = new ConstExpr { Value = t == "set" ? 1 : 0 }, Line = line } }, Line = line });
                    return;
                case "mog":
                case "cmd":
                    var box = new BoxStmt { Line = line };
                    string dst = t == "mog" ? o.D : o.Dst;
                    // mog writes to D and cmd writes to Dst, and either falls back to A when
                    // empty; an unresolved target is reported by ResolveVar and the box is dropped
                    // at the end.
                    box.Target = ResolveVar(string.IsNullOrEmpty(dst) ? o.A : dst, ctx, line, "目的");
                    if (t == "mog") { box.Cmd = "MOVE"; box.In1 = BuildBoxIn(o.C, ctx, line, "常量"); }
                    else
                        switch (cmd)
                        {
                            case "copy": box.Cmd = "MOVE"; box.In1 = BuildBoxIn(o.Src, ctx, line, "源"); break;
                            // INC and DEC need no input, because the target itself is the operand.
                            case "inc": case "dec": box.Cmd = cmd.ToUpperInvariant(); break;
                            case "mul": case "div": case "mod":
                                box.Cmd = cmd.ToUpperInvariant();
                                // In1 reads the target, so mul with Src 3 computes D := D * 3.
                                box.In1 = box.Target == null ? null : new VarExpr { Var = box.Target };
                                box.In2 = BuildBoxIn(o.Src, ctx, line, "源");
                                break;
                            case "sqrt": box.Cmd = "SQRT"; box.In1 = BuildBoxIn(o.Src, ctx, line, "源"); break;
                            // FILL uses Src as the value and C as the element count, starting at
                            // the target.
                            case "fill": box.Cmd = "FILL"; box.In1 = BuildBoxIn(o.Src, ctx, line, "源"); box.In2 = BuildBoxIn(o.C, ctx, line, "个数"); break;
                            default:
                                // X_TO_Y: the editor's conversion boxes; PlcRuntime.ExecBox converts from X to Y.
                                if (cmd.IndexOf("_to_", StringComparison.Ordinal) > 0) { box.Cmd = o.Cmd.ToUpperInvariant(); box.In1 = BuildBoxIn(o.Src, ctx, line, "源"); break; }
                                // An unknown command is reported, and nothing is emitted for this
                                // output.
                                ctx.Errors.Add(new LogicDiagnostic(line, "不支持的指令: " + o.Cmd)); return;
                        }
                    // The box runs only while the flow is 1, because it is wrapped in an IfStmt.
                    if (box.Target != null) ctx.Body.Items.Add(new IfStmt { Condition = f, ThenBody = { box }, Line = line });
                    return;
                case "call":
                    string fn = (o.A ?? "").Trim().ToUpperInvariant();
                    // An unsupported call only warns, so the rest of the rung still compiles.
                    if (o.Unsup) { ctx.Warnings.Add(new LogicDiagnostic(line, "不支持的调用，已跳过: " + o.A)); return; }
                    // Names outside the IEC list go to EmitCall as FB or FC calls.
                    if (fn != "TON" && fn != "TOF" && fn != "CTU" && fn != "CTD" && fn != "R_TRIG" && fn != "F_TRIG" && !IsBistableBox(o)) { EmitCall(o, line, f, ctx); return; }
                    if (o.Args == null || o.Args.Count == 0 || string.IsNullOrWhiteSpace(o.Args[0].Value)) { ctx.Errors.Add(new LogicDiagnostic(line, fn + " 缺少实例名（第一个实参）")); return; }
                    string inst = o.Args[0].Value.Trim();
                    // The instance is looked up first as a block local, then as an external
                    // variable; if neither matches, its text is passed as a StringExpr, so T1 can
                    // name an instance that is no variable.
                    LogicVar iv = ResolveLocal(ctx, inst) ?? ExternalVars.Find(ctx.External, inst);
                    var call = new FuncExpr { Name = fn, Line = line, Args = { iv != null ? (LogicExpr)new VarExpr { Var = iv } : new StringExpr { Text = inst }, f } };
                    // arg finds a named argument ignoring case; a missing one yields a null token,
                    // which ends in ResolveVar and is reported under a role such as TON.PT.
                    Func<string, LogicExpr> arg = p => BuildBoxIn(o.Args.Find(a => string.Equals(a.Name, p, StringComparison.OrdinalIgnoreCase))?.Value, ctx, line, fn + "." + p);
                    // After instance and flow, TON and TOF add PT, CTU adds R then PV, CTD adds LD
                    // then PV, SR adds R and RS adds R1; R_TRIG and F_TRIG add nothing.
                    if (fn == "TON" || fn == "TOF") call.Args.Add(arg("PT"));
                    else if (fn == "CTU" || fn == "CTD") { call.Args.Add(arg(fn == "CTU" ? "R" : "LD")); call.Args.Add(arg("PV")); }
                    else if (IsBistableBox(o)) call.Args.Add(arg(fn == "SR" ? "R" : "R1"));
                    // The instruction's result goes into a fresh scratch bit, which becomes
                    // written for a chained output.
                    written = MakeScratch(ctx, line);
                    ctx.Body.Items.Add(new AssignStmt { Target = written, Value = call, Line = line });
                    var q = o.Args.Find(a => string.Equals(a.Name, "Q", StringComparison.OrdinalIgnoreCase));
                    // Q is optional; when it names a resolvable variable, the scratch result is
                    // copied into it after the call.
                    if (q != null && !string.IsNullOrWhiteSpace(q.Value) && (v = ResolveVar(q.Value, ctx, line, fn + ".Q")) != null)
                        ctx.Body.Items.Add(new AssignStmt { Target = v, Value = new VarExpr { Var = written }, Line = line });
                    return;
                case "un":
                    ctx.Warnings.Add(new LogicDiagnostic(line, "不支持的输出，已跳过"));
                    return;
                default:
                    // Any other type, including a null T, is an error.
                    ctx.Errors.Add(new LogicDiagnostic(line, "未知的输出类型: " + o.T));
                    return;
            }
        }

        /// <summary>
        /// 调用 FB/FC A：能流为使能；实参按被调块形参的方向绑定——输入取值（常量或变量），输出/返回值写回变量，
        /// 输入输出两者皆是。RET_VAL/RETURN 绑定形参 RET_VAL。空实参不绑定。块与形参是否存在由 ValidateCalls 查。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void EmitCall(LsOutput o, int line, LogicExpr outFlow, Ctx ctx)
        {
            string name = (o.A ?? "").Trim();
            var callee = ctx.Program.FindBlock(name);
            // Instance is made unique within the compile from block, line and the shared counter,
            // as in OB1.3.12.
            var call = new CallStmt { Target = name, Enable = outFlow, Line = line, Instance = ctx.BlockName + "." + line + "." + ctx.ScratchSeq++ };
            if (o.Args != null)
                foreach (var a in o.Args)
                {
                    if (string.IsNullOrWhiteSpace(a.Value)) continue;
                    var bind = new CallArgBind { Param = LsCallArg.IsReturnParam(a.Name) ? "RET_VAL" : a.Name };
                    var p = callee == null ? null : callee.FindLocal(bind.Param);
                    // When the callee is not found, every argument is treated as an input;
                    // ValidateCalls reports the missing block later.
                    string kind = p == null ? "Input" : p.Kind;
                    if (kind == "Output" || kind == "Return" || kind == "InOut")
                    {
                        bind.Target = ResolveVar(a.Value, ctx, line, name + "." + bind.Param);
                        // Output, Return and InOut parameters need a writable variable; InOut also
                        // passes that variable as the input value, so the callee starts from its
                        // current content.
                        if (kind == "InOut" && bind.Target != null) bind.Value = new VarExpr { Var = bind.Target };
                    }
                    else bind.Value = BuildBoxIn(a.Value, ctx, line, name + "." + bind.Param);
                    call.Binds.Add(bind);
                }
            // The call goes straight into Body with the flow as Enable, not inside an IfStmt.
            ctx.Body.Items.Add(call);
        }

        /// <summary>运行时认得的系统存储器位与时钟存储器位（名不分大小写）。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool TrySystemBit(string token, out string sys)
        {
            foreach (var n in new[] { "FirstScan", "AlwaysTRUE", "AlwaysFALSE", "Clock_10Hz", "Clock_5Hz", "Clock_2.5Hz", "Clock_2Hz", "Clock_1.25Hz", "Clock_1Hz", "Clock_0.625Hz", "Clock_0.5Hz" })
                if (string.Equals(n, token, StringComparison.OrdinalIgnoreCase)) { sys = n; return true; }
            sys = null;
            return false;
        }

        /// <summary>触点：no 常开、nc 常闭、p/n 操作数的上升/下降沿（edgeKey 为沿的实例名）、cmp 比较（A Op B）、un 不支持（按断开，警告）。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr BuildItemExpr(LsItem item, string edgeKey, Ctx ctx, int line)
        {
            string t = (item.T ?? "").ToLowerInvariant();
            switch (t)
            {
                case "no": return BuildOperand(item.A, ctx, line, FirstRole(t));
                case "nc": return new UnaryExpr { Op = "NOT", Operand = BuildOperand(item.A, ctx, line, FirstRole(t)) };
                case "p":
                case "n":
                    // p and n pass the contact's edge key as the instance text, giving each
                    // contact position its own instance.
                    return new FuncExpr { Name = t == "p" ? "R_TRIG" : "F_TRIG", Line = line, Args = { new StringExpr { Text = edgeKey }, BuildOperand(item.A, ctx, line, FirstRole(t)) } };
                case "cmp":
                    string op;
                    switch ((item.Op ?? "").Trim().ToUpperInvariant())
                    {
                        case ">": case "GT": op = ">"; break;
                        case ">=": case "GE": op = ">="; break;
                        // =, == and EQ all map to the single equality operator =.
                        case "==": case "=": case "EQ": op = "="; break;
                        case "<=": case "LE": op = "<="; break;
                        case "<": case "LT": op = "<"; break;
                        case "<>": case "!=": case "NE": op = "<>"; break;
                        // An invalid operator is an error, and the contact reads as an empty
                        // constant.
                        default: ctx.Errors.Add(new LogicDiagnostic(line, "比较符号不合法：" + item.Op)); return new ConstExpr();
                    }
                    // Comparison operands go through BuildBoxIn, so constants such as 100 or T#5s
                    // are allowed here, while no and nc contacts take only variables and system
                    // bits.
                    return new BinaryExpr { Op = op, Left = BuildBoxIn(item.A, ctx, line, FirstRole(t)), Right = BuildBoxIn(item.B, ctx, line, SecondRole(t)) };
                case "un":
                    ctx.Warnings.Add(new LogicDiagnostic(line, "不支持的触点，按断开处理"));
                    // An unsupported contact is treated as open and only raises a warning.
                    return new ConstExpr();
                default:
                    ctx.Errors.Add(new LogicDiagnostic(line, "未知的触点类型: " + item.T));
                    return new ConstExpr();
            }
        }

        /// <summary>元件/输出的第一个操作数（A）在诊断里的称呼。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string FirstRole(string t) { return t == "cmp" ? "比较值 1" : t == "no" || t == "nc" || t == "p" || t == "n" ? "触点" : "线圈"; }

        /// <summary>第二个操作数（比较的 B，输出的条件 B）的称呼。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string SecondRole(string t) { return t == "cmp" ? "比较值 2" : "条件"; }

        /// <summary>形如 <c>13.5</c> 的纯数字指针常量。仅当总共有恰好
        /// 一个小数点、且小数点左右两边都是非空数字串 —— 避免把 <c>a.b</c> / <c>.5</c> / <c>13.5.1</c> 误判为常量。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsPointerConst(string s, out double v)
        {
            v = 0.0;
            // 1.2 is the shortest string that can pass, so anything under three characters fails
            // early.
            if (s == null || s.Length < 3) return false;
            int i = s.IndexOf('.');
            if (i <= 0 || i >= s.Length - 1 || s.IndexOf('.', i + 1) >= 0) return false;
            for (int k = 0; k < s.Length; k++)
            {
                if (k == i) continue;
                // Signs are rejected here, so -1.5 is left to the number parser in BuildBoxIn.
                if (s[k] < '0' || s[k] > '9') return false;
            }
            // The invariant culture makes the dot the decimal separator whatever the system
            // locale.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>功能框输入：TRUE/FALSE、数值（#5、13.5、16#FF、T#5s 等，时间为毫秒），否则同 BuildOperand。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr BuildBoxIn(string token, Ctx ctx, int line, string role)
        {
            string s = (token ?? "").Trim();
            double v;
            if (s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                return new ConstExpr { Value = s.Length == 4 ? 1 : 0 };
            // #5 becomes 5, while #t1 or #_x keep their # and are resolved as locals.
            if (s.Length > 1 && s[0] == '#' && !char.IsLetter(s[1]) && s[1] != '_') s = s.Substring(1);   // #常量
            if (IsPointerConst(s, out v)) return new ConstExpr { Value = v };
            if (s.Length > 0 && (char.IsDigit(s[0]) || s[0] == '-' || s[0] == '+' || s.IndexOf('#') > 0) && SclXmlCompiler.TryParseNumber(s, out v))
                return new ConstExpr { Value = v };
            // The fallback passes the original token, not the trimmed and stripped s.
            return BuildOperand(token, ctx, line, role);
        }

        /// <summary>位/数值操作数：系统位、块接口变量（#名、L 区地址）、外部变量或绝对地址；认不出时记错并取 0。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicExpr BuildOperand(string token, Ctx ctx, int line, string role)
        {
            string sys;
            // System bits are checked before variables, so a variable named like one, such as
            // FirstScan, is shadowed.
            if (token != null && TrySystemBit(token.Trim(), out sys)) return new SysBitExpr { Name = sys };
            var v = ResolveVar(token, ctx, line, role);
            return v == null ? (LogicExpr)new ConstExpr() : new VarExpr { Var = v };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicVar ResolveOutput(LsOutput o, Ctx ctx, int line)
        {
            // The role comes from the output type, so set and reset outputs are reported as coils.
            return ResolveVar(o.A, ctx, line, FirstRole((o.T ?? "").ToLowerInvariant()));
        }

        /// <summary>暂存位：块内唯一名的非地址 BOOL 变量，不进程序变量表。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicVar MakeScratch(Ctx ctx, int line)
        {
            // Names start with ~ and combine block, line and a counter shared across the whole
            // compile, as in ~OB1.3.7; scratch bits are not passed to Register here.
            return new LogicVar { Name = "~" + ctx.BlockName + "." + line + "." + ctx.ScratchSeq++, Type = LogicVarType.Bool };
        }

        /// <summary>可写的变量：块接口变量，否则外部变量或绝对地址（同 ExternalVars.Resolve）；认不出时记错，返回 null。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static LogicVar ResolveVar(string token, Ctx ctx, int line, string role)
        {
            string s = (token ?? "").Trim();
            // Locals win over external names. A token that starts with # but is not a local is not
            // looked up externally, and a blank token resolves to nothing.
            LogicVar v = s.Length == 0 ? null : ResolveLocal(ctx, s) ?? (s[0] == '#' ? null : ExternalVars.Resolve(s, ctx.External, ctx.Seen, ctx.Program));
            if (v == null)
            {
                string why;
                if (s.StartsWith("#")) why = "未知的局部变量: " + s;
                else ExternalVars.TryParseAbsolute(s, out _, out why);
                ctx.Errors.Add(new LogicDiagnostic(line, role + ": " + why));
                return null;
            }
            // Each successful resolution registers the variable, so whatever a rung reads or
            // writes reaches the program's table unless it is a frame local.
            Register(v, ctx);
            return v;
        }

        /// <summary>程序用到的全局变量进程序变量表（每个一次）；块内局部变量不进。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Register(LogicVar v, Ctx ctx)
        {
            // Frame locals belong to their block, not to the global table.
            if (v.IsFrameLocal) return;
            if (!ctx.Program.Vars.Contains(v)) ctx.Program.Vars.Add(v);
            // Contains keeps each variable in the table once, and Seen keeps the first variable
            // registered for a key.
            if (v.Key != null && !ctx.Seen.ContainsKey(v.Key)) ctx.Seen[v.Key] = v;
        }

        /// <summary>
        /// Mutable compile state shared by every method of the compiler; Compile creates one for
        /// each call.
        /// </summary>
        private sealed class Ctx
        {
            /// <summary>
            /// External variables plus DB members, as built by WithDbMemberTypes.
            /// </summary>
            public List<LogicVar> External;
            public LogicProgram Program;
            /// <summary>
            /// Key-to-variable map passed to ExternalVars.Resolve, seeded in Compile and extended
            /// by Register.
            /// </summary>
            public Dictionary<string, LogicVar> Seen;
            public List<LogicDiagnostic> Errors;
            public List<LogicDiagnostic> Warnings;
            /// <summary>
            /// Statement list of the block being compiled; every emit method appends here.
            /// </summary>
            public BlockStmt Body;
            /// <summary>
            /// Prefix of the form block/section/ for probe and edge keys, set per section by
            /// CompileRungs.
            /// </summary>
            public string KeyPrefix;
            public string BlockName;
            public Dictionary<string, LogicVar> Locals;
            public LsProject Source;
            public LogicBlock TargetBlock;
            /// <summary>
            /// Block line number to section index for the current block.
            /// </summary>
            public Dictionary<int, int> SecOfLine;

            /// <summary>块内行号所在的区段号（自 0 起）。</summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public int SecNoOf(int line)
            {
                int s;
                // Lines that were never recorded fall back to section 0.
                return SecOfLine.TryGetValue(line, out s) ? s : 0;
            }

            /// <summary>
            /// Counter for scratch names and call instances; it is not reset between blocks, so
            /// names stay unique across the compile.
            /// </summary>
            public int ScratchSeq;

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public Ctx()
            {
                Seen = new Dictionary<string, LogicVar>();
                Errors = new List<LogicDiagnostic>();
                Warnings = new List<LogicDiagnostic>();
                SecOfLine = new Dictionary<int, int>();
            }
        }
    }
}
