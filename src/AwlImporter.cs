/*
 * Reads an AWL (STL) program text and rebuilds it as a software ladder project. Import decodes the
 * file with ReadText, then ParsePous splits it line by line into blocks, networks and statements.
 * BuildProject turns each network into one rung: BuildRung and ApplyContact build the contact
 * logic, MakeCall and MakeBox turn statements into outputs, and ToRung and AddExprStages lay the
 * result out as stages. The LsProject is then converted to a PlcProject, and FillWatchItems scans
 * the finished ladder for scratch addresses to add as watch rows. One AwlImportSummary is passed
 * through every step and collects the counters and messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace zenrelin.S7Simulator
{
    /// <summary>AWL(STL) 导入结果摘要。</summary>
    internal sealed class AwlImportSummary
    {
        public string SourcePath, ProjectName;
        /// <summary>
        /// Running totals filled during parsing and rung building. NetworkCount counts network
        /// headers across the whole file, not per block. EmptyNetCount counts networks with no
        /// statements, and UnknownNetCount counts networks that yielded no rung.
        /// </summary>
        public int BlockCount, NetworkCount, RungCount, EmptyNetCount, UnknownNetCount;
        public int CallCount, VarCount;
        /// <summary>
        /// Human-readable notes appended in the order the import steps run, such as skipped
        /// parameter sections and the watch-table fill result.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
    }

    /// <summary>
    /// Stateless converter whose only public entry is Import. All other members are helpers that
    /// pass parse state, the Ctx lookups and the summary explicitly.
    /// </summary>
    internal static class AwlImporter
    {
        // ---- 从 AWL 梯形程序自动填充观察表（软件梯形算法持久化的辅助中间量，如 ScratchBool 等）----
        private static readonly Regex ScratchRx = new Regex(@"scratch|srcatch", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches a bare comparison operator with an optional I, D or R suffix, such as
        /// "&lt;&gt;", "&gt;=I" or "==R", or exactly "+D". ScratchType maps every match to DINT
        /// before any other check runs.
        /// </summary>
        private static readonly Regex CmpRx = new Regex(@"^(?:<>|==|<=|>=|<|>)(?:I|D|R)?$|^[+]D$", RegexOptions.Compiled);
        /// <summary>
        /// PouRx, NetRx and VarRx are used by ParsePous to recognise block headers, network headers
        /// and declaration lines through their named groups (name, id, kind, no, title, dir, flag,
        /// type).
        /// </summary>
        private static readonly Regex PouRx = new Regex("", RegexOptions.Compiled);
        private static readonly Regex NetRx = new Regex("", RegexOptions.Compiled);
        private static readonly Regex VarRx = new Regex("", RegexOptions.Compiled);

        /// <summary>
        /// Walks the built ladder in rung order, collects every scratch-matching address with an
        /// inferred type, and appends one watch row per address not already watched. It must run
        /// after BuildProject, because it reads ladder.Sections.
        /// </summary>
        private static void FillWatchItems(PlcProject p, LsProject ladder, AwlImportSummary summary)
        {
            var map = new Dictionary<string, S7DataType>();
            var order = new List<string>();
            CollectAddrs(ladder.Sections, map, order);
            int added = 0;
            foreach (var addr in order)
            {
                S7DataType dt;
                if (!map.TryGetValue(addr, out dt)) continue;
                // Compares canonical forms so that "M 10.0" and "M10.0" count as the same watch
                // entry, ignoring case.
                if (p.Watch.Any(w => string.Equals(CanonAddr(w.Address), CanonAddr(addr), StringComparison.OrdinalIgnoreCase))) continue;
                // The row name is the shortened address plus a " (Scratch)" suffix. For example,
                // address "M10.0" gets the name "10.0 (Scratch)".
                p.Watch.Add(new WatchItem { Address = addr, DataType = dt, Name = ScratchAddress(addr) + " (Scratch)" });
                added++;
            }
            summary.Messages.Add(added > 0
                ? "已从 AWL 梯形程序自动填充观察表 " + added + " 行 Scratch 中间量（BOOL=0、+I/+D=0、+R=0.0、RT/CU/CD=0；可在「监视主件(位)/观察变量」里手改）。"
                : "AWL 程序无 Scratch 中间量。");
        }
        /// <summary>
        /// Strips a leading "%MW" (with any following spaces) or a single leading "M" to give a
        /// short display name. For example, "%MW 12" becomes "12" and "M10.0" becomes "10.0". Null
        /// becomes "".
        /// </summary>
        private static string ScratchAddress(string addr)
        {
            var a = (addr ?? "").Trim();
            a = Regex.Replace(a, @"^%MW\s*", "", RegexOptions.IgnoreCase);
            if (a.StartsWith("M", StringComparison.OrdinalIgnoreCase) && a.Length > 1) a = a.Substring(1);
            return a;
        }
        /// <summary>
        /// Infers a data type from a box name. The checks run in order and the first hit wins. For
        /// example, "SEL" gives INT, "ADD" ends in D and gives DINT, "+R" gives REAL, "CU" gives
        /// TIME, and "MOVE" falls through to BOOL.
        /// </summary>
        private static S7DataType ScratchType(string target)
        {
            // "<>I" and "+D" are caught here as DINT, before the suffix checks below are reached.
            if (CmpRx.IsMatch(target)) return S7DataType.DINT;
            string s = target.Replace(" ", "");
            if (s == "<>I" || s == "SEL" || s.EndsWith("I", StringComparison.OrdinalIgnoreCase) || s.EndsWith("J", StringComparison.OrdinalIgnoreCase)) return S7DataType.INT;
            if (s == "<>D" || s == "==D" || s.EndsWith("D", StringComparison.OrdinalIgnoreCase)) return S7DataType.DINT;
            if (s == "+R" || s == "<>R" || s == "==R" || s.EndsWith("R", StringComparison.OrdinalIgnoreCase)) return S7DataType.REAL;
            if (s == "RT" || s == "CU" || s == "CD") return S7DataType.TIME;
            return S7DataType.BOOL;
        }
        /// <summary>
        /// Visits every stage of every rung of every section in order, so the first occurrence of
        /// an address fixes its position in the watch list. A null section list is treated as
        /// empty.
        /// </summary>
        private static void CollectAddrs(List<LsSection> secs, Dictionary<string, S7DataType> map, List<string> order)
        {
            foreach (var s in secs ?? new List<LsSection>())
                foreach (var row in s.Rungs)
                foreach (var st in row.Stages) CollectStage(st, map, order);
        }
        /// <summary>
        /// Depth-first: the stage's own contacts first, then its output, then each child stage
        /// recursively, including OR legs.
        /// </summary>
        private static void CollectStage(LsStage st, Dictionary<string, S7DataType> map, List<string> order)
        {
            if (st.Items != null)
                foreach (var it in st.Items)
                    if (it != null && it.Address != null && ScratchRx.IsMatch(it.Address)) Add(map, order, it.Address, ItemDt(it));
            if (st.Output != null) CollectOutput(st.Output, map, order);
            if (st.Children != null)
                foreach (var child in st.Children) CollectStage(child, map, order);
        }
        /// <summary>
        /// A coil contributes its own address only when that address matches the scratch pattern. A
        /// box contributes its result address and each matching parameter value, all typed from the
        /// box name.
        /// </summary>
        private static void CollectOutput(LsOutput o, Dictionary<string, S7DataType> map, List<string> order)
        {
            if (o == null) return;
            if (o.Kind == OutKind.Coil && IsSyntheticBit(o.Address))
                Add(map, order, o.Address, o.CoilType == CoilKind.Set || o.CoilType == CoilKind.Reset ? S7DataType.BOOL : S7DataType.BOOL);
            else if (o.Kind == OutKind.Box)
            {
                // Every address on the same box gets the one type derived from BoxName. A null
                // name is treated as "" and therefore gives BOOL.
                var dt = ScratchType(o.BoxName ?? "");
                if (o.Address != null && ScratchRx.IsMatch(o.Address)) Add(map, order, o.Address, dt);
                // Parameter values under the "-ET" key are not collected, even when they match the
                // scratch pattern.
                if (o.Params != null)
                    foreach (var kv in o.Params)
                        if (kv.Key != "-ET" && kv.Value != null && ScratchRx.IsMatch(kv.Value)) Add(map, order, kv.Value, dt);
            }
        }
        private static S7DataType ItemDt(LsItem it)
        {
            if (it.Kind == ItemKind.NormallyOpen || it.Kind == ItemKind.NormallyClosed) return S7DataType.BOOL;
            return S7DataType.BOOL; // 缺省：比较/SEL/滚算 结果分别在 ScratchType 中判定；直接边沿/保持记忆量一律 BOOL
        }
        /// <summary>
        /// Stores the canonical address only the first time it is seen. A later sighting with a
        /// different type does not change the type already recorded.
        /// </summary>
        private static void Add(Dictionary<string, S7DataType> map, List<string> order, string addr, S7DataType dt)
        {
            string a = CanonAddr(addr);
            if (!map.ContainsKey(a)) { map[a] = dt; order.Add(a); }
        }
        /// <summary>
        /// Trims and removes every space, so " M 1.0 " becomes "M1.0". Null becomes "".
        /// </summary>
        private static string CanonAddr(string a)
        {
            a = (a ?? "").Trim().Replace(" ", "");
            return a.Length == 0 ? "" : a;
        }

        /// <summary>导入 AWL 工程，生成软件梯形 PlcProject，并尽量保持 AWL 中的梯形图结构。</summary>
        public static PlcProject Import(string path, out AwlImportSummary summary)
        {
            // The summary is created before any parsing, so the caller still receives it through
            // the out parameter even if a later step throws.
            summary = new AwlImportSummary { SourcePath = path };
            // File read errors from ReadText propagate to the caller unchanged.
            var text = ReadText(path);
            var pous = ParsePous(text, summary);
            if (pous.Count == 0)
                throw new InvalidOperationException("未在 AWL 文件中发现 FUNCTION_BLOCK/FUNCTION/END_FUNCTION_BLOCK 块。");
            // BuildProject sets summary.ProjectName, which the next line relies on, with
            // "AWLImport" used when it is null.
            var ladder = BuildProject(pous, summary);
            var p = ladder.ToPlcProject(summary.ProjectName ?? "AWLImport", ProgLang.LD);
            p.Memo = "由 WINCC V8 AWL(STL) 自动导入 - " + path;
            // Runs on the finished PlcProject so that addresses the conversion already put into
            // Watch are not added twice.
            FillWatchItems(p, ladder, summary);
            summary.Messages.Add("已用内置「软件梯形算法」蓝底梯形图静态分析/建模；不配置 CPU 启动、I/O 表或站点。");
            return p;
        }

        /// <summary>
        /// Chooses the decoder from a byte-order mark: FF FE means UTF-16 little-endian, FE FF
        /// means UTF-16 big-endian, and EF BB BF means UTF-8. A file with no mark is decoded with
        /// code page 936.
        /// </summary>
        private static string ReadText(string path)
        {
            var b = File.ReadAllBytes(path);
            Encoding enc;
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) enc = Encoding.Unicode;
            else if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) enc = Encoding.BigEndianUnicode;
            else if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) enc = Encoding.UTF8;
            else
            {
                // Needs code page 936 to be available to Encoding.GetEncoding at runtime,
                // otherwise this call throws.
                enc = Encoding.GetEncoding(936);
            }
            // CRLF and lone CR are both turned into LF, so that ParsePous can split on '\n' alone
            // whatever the source line endings were.
            return enc.GetString(b).Replace("\r\n", "\n").Replace('\r', '\n');
        }
        /// <summary>
        /// True when a line contains one of the fixed template marker phrases. Empty and null lines
        /// return false. A matching line is dropped before any parsing, even inside code.
        /// </summary>
        private static bool IsTemplateComment(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return false;
            // 项目模板常用的“模板示例：注释/稳幅检测/...）”，不应变成程序。
            return s.Contains("模板示例") || s.Contains("\u6309\u9879\u76ee\u9700\u6c42\u5220\u6539") || s.Contains("\u66ff\u6362\u4e3a\u4f60\u7684");
        }

        /// <summary>
        /// A single-pass state machine over the lines. cur is the open block, net is the open
        /// network, and section is the declaration section being read (null means program code).
        /// Each network is added to its block only when the next network header, the next block end
        /// or a block header closes it.
        /// </summary>
        private static List<AwlPou> ParsePous(string text, AwlImportSummary summary)
        {
            // Takes the first run of digits, so "FB12" gives 12. Text with no digits, or a number
            // too large for int, gives 0.
            int Number(string s) { int n; return int.TryParse(Regex.Match(s ?? "", @"\d+").Value, out n) ? n : 0; }
            var pous = new List<AwlPou>();
            AwlPou cur = null;
            AwlNet net = null;
            string section = null;
            int lineNo = 0;
            // lineNo is 1-based and is stored on each statement and comment as its source line.
            foreach (var raw0 in text.Split('\n'))
            {
                lineNo++;
                // The marker check runs on the raw line, before tabs are expanded.
                if (IsTemplateComment(raw0)) continue;
                // Tabs become four spaces so that the regexes and the space-based split below see
                // uniform whitespace.
                string raw = raw0.Replace("\t", "    ");
                string t = raw.Trim();
                var m = PouRx.Match(t);
                // A block header discards any open network without adding it to the previous
                // block, and clears the section state.
                if (m.Success)
                {
                    cur = new AwlPou { Name = m.Groups["name"].Value, Id = m.Groups["id"].Value, Kind = m.Groups["kind"].Value.ToUpperInvariant(), Number = Number(m.Groups["id"].Value) };
                    pous.Add(cur); net = null; section = null; continue;
                }
                // The end of a block flushes the open network into the current block. A prefix
                // match, so END_FUNCTION_BLOCK is covered as well.
                if (t.StartsWith("END_FUNCTION") || t.StartsWith("END_ORGANIZATION_BLOCK"))
                {
                    if (net != null && cur != null) cur.Nets.Add(net);
                    net = null; continue;
                }
                // Text before the first block header is ignored.
                if (cur == null) continue;
                // Consecutive comment lines inside a network merge into one COMMENT statement,
                // joined with a space. Before the first network, comments build up the block
                // title, one per line joined by CRLF. Blank text is dropped.
                void AddToCurrentComment(string tx)
                {
                    tx = (tx ?? "").Trim(); if (tx.Length == 0) return;
                    if (net != null)
                    {
                        var last = net.Items.LastOrDefault();
                        if (last != null && last.Op == "COMMENT") { if (tx.Length > 0) last.Args[0] = (last.Args.Count > 0 ? last.Args[0] + " " : "") + tx; }
                        else net.Items.Add(new Stmt { Op = "COMMENT", Args = { tx }, Line = lineNo });
                    }
                    else
                    {
                        // Comments reached after END_FUNCTION closed the network also land here,
                        // in the block title.
                        if (!string.IsNullOrEmpty(cur.Title)) cur.Title += "\r\n" + tx; else cur.Title = tx;
                    }
                }
                var nm = NetRx.Match(t);
                if (nm.Success)
                {
                    // A new network header closes the previous network into the current block.
                    if (net != null) cur.Nets.Add(net);
                    // 注意：; 网络号 1 ; 后面同一行很可能就是有效梯级，不能整行丢弃。
                    string no = nm.Groups["no"].Value;
                    // A header with no number is numbered from the file-wide counter. For example,
                    // after five networks anywhere in the file, an unnumbered header gets No 6.
                    net = new AwlNet { No = string.IsNullOrWhiteSpace(no) ? summary.NetworkCount + 1 : Number(no), Title = nm.Groups["title"].Value.Trim() };
                    summary.NetworkCount++;
                    // Whatever follows the header on the same line is either a comment or the
                    // network's first statement, which then falls through to the parsing below
                    // with t replaced.
                    string after = t.Substring(nm.Index + nm.Length).Trim();
                    if (after.Length == 0) continue;
                    // Leading '/' and ';' characters are stripped before the text is stored as a
                    // comment.
                    if (after.StartsWith("//") || after.StartsWith(";")) { AddToCurrentComment(after.TrimStart('/', ';')); continue; }
                    t = after;
                }
                // Parameter sections are still read, so their declarations become block
                // parameters, but no code statements are taken while any section is open.
                if (t.Equals("VAR_INPUT", StringComparison.OrdinalIgnoreCase)) { section = "VAR_INPUT"; summary.Messages.Add("块 " + cur.Name + "：VAR_INPUT 块参数已跳过，程序区不建逻辑。"); continue; }
                if (t.Equals("VAR_IN_OUT", StringComparison.OrdinalIgnoreCase)) { section = "VAR_IN_OUT"; summary.Messages.Add("块 " + cur.Name + "：VAR_IN_OUT 块参数已跳过，程序区不建逻辑。"); continue; }
                if (t.Equals("VAR", StringComparison.OrdinalIgnoreCase)) { section = "VAR"; continue; }
                if (t.Equals("STRUCT", StringComparison.OrdinalIgnoreCase)) { section = "STRUCT"; continue; }
                if (t.Equals("END_VAR", StringComparison.OrdinalIgnoreCase) || t.Equals("END_STRUCT", StringComparison.OrdinalIgnoreCase)) { section = null; continue; }

                // Declarations are recorded only while a VAR, STRUCT, VAR_INPUT or VAR_IN_OUT
                // section is open.
                var vm = VarRx.Match(t);
                if (vm.Success && (section == "VAR" || section == "STRUCT" || (section == "VAR_INPUT" || section == "VAR_IN_OUT")))
                {
                    // A "VAR" dir group maps to OUTPUT when the flag group is "STRUCT" and to
                    // INPUT otherwise. Any other dir text is used as written, upper-cased. The
                    // enclosing section then overrides it: VAR_IN_OUT forces INOUT and STRUCT
                    // forces OUTPUT.
                    var dir = ((vm.Groups["dir"].Value == "VAR") ? (vm.Groups["flag"].Value == "STRUCT" ? "OUTPUT" : "INPUT") : vm.Groups["dir"].Value).ToUpperInvariant();
                    if (section == "VAR_IN_OUT") dir = "INOUT";
                    if (section == "STRUCT") dir = "OUTPUT";
                    // Parameter directions go to Params. Anything else is stored as TEMP in Vars.
                    // Both are counted in VarCount.
                    bool param = (dir == "INPUT" || dir == "OUTPUT" || dir == "INOUT" || dir == "IN_OUT");
                    var v = new LsLocalVar { Dir = param ? dir : "TEMP", Name = vm.Groups["name"].Value, Type = vm.Groups["type"].Value.Trim().ToUpperInvariant() };
                    if (param) cur.Params.Add(v); else cur.Vars.Add(v);
                    summary.VarCount++;
                }
                // Code statements are only taken inside an open network and outside any
                // declaration section.
                if (net != null && section == null && t.Length > 0)
                {
                    if (t.StartsWith("//")) { AddToCurrentComment(t.TrimStart('/')); continue; }
                    int ci = t.IndexOf("//", StringComparison.Ordinal);
                    // Drops a trailing // comment and trailing semicolons, so "A M10.0; // start"
                    // gives "A M10.0".
                    string code = (ci >= 0 ? t.Substring(0, ci) : t).Trim().TrimEnd(';');
                    if (code.Length == 0) continue;
                    // Splits on spaces only. "CALL FB10 IN:=M1.0" gives Op "CALL" and Args
                    // ["FB10", "IN:=M1.0"].
                    var parts = code.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var st = new Stmt { Op = parts[0], Line = lineNo };
                    st.Args.AddRange(parts.Skip(1));
                    net.Items.Add(st);
                }
            }
            return pous;
        }

        private static LsProject BuildProject(List<AwlPou> pous, AwlImportSummary summary)
        {
            var ctx = new Ctx { Summary = summary };
            // Later blocks with a duplicate Id or Name overwrite earlier ones in these lookups.
            pous.ForEach(p => ctx.ById[p.Id] = p);
            pous.ForEach(p => ctx.ByName[p.Name] = p);
            // The root is the first organization block whose name ends in "OB1", or else the first
            // block parsed. pous is non-empty because Import throws otherwise.
            var root = pous.FirstOrDefault(p => p.Kind == "ORGANIZATION_BLOCK" && Regex.IsMatch(p.Name, @"OB1$")) ?? pous[0];
            var blocks = new List<AwlPou> { root };
            // The root comes first, then the other blocks in ascending Number order. OrderBy is
            // stable, so equal numbers keep their file order.
            blocks.AddRange(pous.Where(p => p != root).OrderBy(p => p.Number));
            var prog = new LsProgram { Root = root.Name, Title = root.Name, Language = ProgLang.LD, Blocks = new List<LsBlock>() };
            foreach (var p in blocks)
            {
                // Each block adds exactly one section, in the order chosen above, even if no rungs
                // come out of it.
                FillSections(prog.Sections, p, ctx);
                // 保留 AWL 原始 FUNCTION_BLOCK 的 VAR_INPUT/VAR/STRUCT 逻辑量到软件梯形便携块；CPU FC/FB
                // 接口仍不生成 I/O 配置，避免破坏用户硬件配置。
                prog.Blocks.Add(new LsBlock { Name = p.Name, Title = p.Name == root.Name ? "主程序块 InitProgram/OB1" : p.Title ?? p.Name, Number = p.Number, Locals = p.Params.Concat(p.Vars).ToList(), Raw = null });
            }
            summary.ProjectName = root == null ? "AWLImport" : root.Name;
            // BlockCount counts every parsed block, including the root.
            summary.BlockCount = pous.Count;
            prog.Root = root.Name;
            prog.SyncRootSections();
            return new LsProject { Name = root.Name, Title = root.Name, Programs = new List<LsProgram> { prog } };
        }

        /// <summary>
        /// Every network becomes either one rung or one increment of the empty or unknown counter,
        /// so RungCount + EmptyNetCount + UnknownNetCount equals the number of networks stored in
        /// the block.
        /// </summary>
        private static void FillSections(List<LsSection> target, AwlPou pou, Ctx ctx)
        {
            var sec = new LsSection { Name = pou.Name };
            foreach (var net in pou.Nets)
            {
                // A network with no statements adds no rung and is only counted.
                if (net.Items.Count == 0) { ctx.Summary.EmptyNetCount++; continue; }
                var rung = BuildRung(net, ctx);
                // A null rung means ToRung found no rows or no usable outputs, for example a
                // network that holds only contacts.
                if (rung == null) { ctx.Summary.UnknownNetCount++; continue; }
                sec.Rungs.Add(rung);
                ctx.Summary.RungCount++;
            }
            target.Add(sec);
        }
        /// <summary>
        /// True for any non-empty address that contains the scratch text, in any case.
        /// </summary>
        private static bool IsSyntheticBit(string a) => !string.IsNullOrEmpty(a) && ScratchRx.IsMatch(a);

        /// <summary>
        /// Leaf builds a single-contact node, and OrGroup builds an OR node over the given
        /// branches.
        /// </summary>
        private static Expr Leaf(LsItem it) { return new Expr { Item = it }; }
        private static Expr OrGroup(List<Expr> kids) { var e = new Expr { IsOr = true }; e.Kids.AddRange(kids); return e; }
        /// <summary>
        /// Turns one network into a rung. cond holds the current series of contact columns. blocks
        /// and parens form a stack of outer conditions saved at each "(" opener. A row is a
        /// condition plus the outputs that follow it. For example, "A I0.0", "O I0.1", "= Q0.0"
        /// gives one row with cond [OR(I0.0, I0.1)] driving coil Q0.0.
        /// </summary>
        private static LsRung BuildRung(AwlNet net, Ctx ctx)
        {
            var cond = new List<Expr>(); var rows = new List<AwlRow>(); var blocks = new List<List<Expr>>(); var parens = new List<string>();
            AwlRow row = null;
            foreach (var it in net.Items)
            {
                string op = it.Op;
                // Comments and jump statements contribute nothing to the rung.
                if (op == "COMMENT" || op == "JU" || op == "JMPC" || op == "JMP") continue;
                // 软件梯形：A(/A/O(/O(/= 等标准梯形逻辑。
                if (op == "A(" || op == "/A(" || op == "O(" || op == "/O(")
                { blocks.Add(cond); parens.Add(op); cond = new List<Expr>(); continue; }
                // The inner series is folded into a single node. An opener containing "O" ORs it
                // with the whole outer series. Any other opener appends it as one more series
                // column. A ")" with an empty stack falls through to the output path below.
                if (op == ")" && blocks.Count > 0)
                {
                    var sub = SeriesOf(cond); cond = blocks[blocks.Count - 1]; blocks.RemoveAt(blocks.Count - 1);
                    string open = parens[parens.Count - 1]; parens.RemoveAt(parens.Count - 1);
                    // For example, "A a", "O(", "A b", "A c", ")" gives cond [OR(a, AND(b, c))].
                    if (open.Contains("O") && cond.Count > 0) { var prev = SeriesOf(cond.ToList()); cond.Clear(); cond.Add(OrGroup(new List<Expr> { prev, sub })); }
                    else cond.Add(sub);
                    continue;
                }
                // A contact after outputs closes the pending row and starts a fresh condition, so
                // later outputs do not inherit the earlier contacts.
                if (op == "A" || op == "AN" || op == "O" || op == "/A" || op == "/O" || op == "ON")
                {
                    // Only the first operand token is used as the contact address. A contact with
                    // no operand gets address "".
                    if (row != null) { rows.Add(row); row = null; cond = new List<Expr>(); }
                    ApplyContact(op, new LsItem(ItemKind.NormallyOpen, it.Args.Count > 0 ? it.Args[0] : ""), cond, blocks);
                    continue;
                }
                // The row takes a copy of cond when its first output arrives, so every output
                // until the next contact shares that condition.
                if (row == null) { row = new AwlRow(); row.Cond.AddRange(cond); }
                row.Outs.Add(MakeCall(it, ctx));
            }
            // The last row is flushed here, because no contact follows it.
            if (row != null) rows.Add(row);
            return ToRung(rows);
        }
        /// <summary>
        /// Normally open and normally closed swap. Any other kind becomes FallingEdge if it was
        /// RisingEdge, and RisingEdge otherwise.
        /// </summary>
        private static LsItem Negate(LsItem it)
        {
            if (it.Kind == ItemKind.NormallyOpen) return new LsItem(ItemKind.NormallyClosed, it.Address);
            if (it.Kind == ItemKind.NormallyClosed) return new LsItem(ItemKind.NormallyOpen, it.Address);
            return new LsItem(it.Kind == ItemKind.RisingEdge ? ItemKind.FallingEdge : ItemKind.RisingEdge, it.Address);
        }
        /// <summary>
        /// The contact arrives normally open. AN and every op beginning with "/" negate it first.
        /// </summary>
        private static void ApplyContact(string op, LsItem it, List<Expr> cols, List<List<Expr>> blocks)
        {
            LsItem n = op.StartsWith("/") || op == "AN" ? Negate(it) : it;
            if (op == "A" || op == "/A" || op == "AN")
            {
                // An edge contact is replaced by two Block placeholders, which AddExprStages and
                // LegItems later leave out of the stages.
                if (n.Kind == ItemKind.RisingEdge || n.Kind == ItemKind.FallingEdge) AddEdgeItem(n.Address, cols);
                else cols.Add(Leaf(n));
            }
            else if (op == "O" || op == "/O" || op == "ON" || op == "O(" || op == "/O(")
            {
                // For ON this recomputes the same negation from the original item, so the result
                // matches n.
                if (op == "ON") n = Negate(it);
                // ORing onto an existing series collapses all columns so far into one node. "A a",
                // "A b", "O c" becomes [OR(AND(a, b), c)].
                if (cols.Count == 0) cols.Add(Leaf(n));
                else { var prev = SeriesOf(cols.ToList()); cols.Clear(); cols.Add(OrGroup(new List<Expr> { prev, Leaf(n) })); }
            }
        }
        /// <summary>
        /// Appends two Block placeholders: one named after the operand with " latch", and one fixed
        /// clear marker.
        /// </summary>
        private static void AddEdgeItem(string t, List<Expr> cols)
        { cols.Add(Leaf(new LsItem(ItemKind.Block, t + " latch"))); cols.Add(Leaf(new LsItem(ItemKind.Block, "OR latch cycle clear"))); }
        private static List<Expr> Concat(List<Expr> a, List<Expr> b) { var r = new List<Expr>(a); r.AddRange(b); return r; }
        /// <summary>
        /// Builds a left-nested AND: [a, b, c] becomes AND(AND(a, b), c). One column returns itself
        /// unchanged. An empty list returns an OR node with no kids.
        /// </summary>
        private static Expr SeriesOf(List<Expr> cols)
        {
            if (cols.Count == 0) return OrGroup(new List<Expr>());
            var e = cols[0];
            for (int k = 1; k < cols.Count; k++) e = new Expr { IsOr = false, Kids = { e, cols[k] } };
            return e;
        }
        /// <summary>
        /// Maps one output statement to an LsOutput. Dedicated ops are handled first, and
        /// everything else goes to MakeBox.
        /// </summary>
        private static LsOutput MakeCall(Stmt st, Ctx ctx)
        {
            string op = st.Op, arg0 = st.Args.Count > 0 ? st.Args[0] : "";
            // A trailing % makes a toggle coil and is stripped from the address, so "= M1.0%"
            // toggles M1.0.
            if (op == "=")
                return new LsOutput { Kind = OutKind.Coil, CoilType = arg0.EndsWith("%") ? CoilKind.Toggle : CoilKind.NoHold, Address = arg0.TrimEnd('%') };
            if (op == "S" || op == "SAVE") return new LsOutput { Kind = OutKind.SetCoil, Address = arg0 };
            if (op == "R") return new LsOutput { Kind = OutKind.ResetCoil, Address = arg0 };
            if (op == "NOT") return new LsOutput { Kind = OutKind.Box, BoxName = "NOT" };
            // A plain "+" puts its result at the second operand, or at "BOX" when there is none,
            // with the first operand as EN. Suffixed forms such as "+I" go to MakeBox.
            if (op == "+") return new LsOutput { Kind = OutKind.Box, Address = st.Args.Skip(1).FirstOrDefault() ?? "BOX", BoxName = op, Params = new Dictionary<string, string> { { "EN", arg0 } } };
            if (op == "SR" || op == "RS")
                return new LsOutput { Kind = OutKind.Box, Address = arg0, BoxName = op, Params = new Dictionary<string, string> { { "IN", arg0 } } };
            if (op == "CLR") return new LsOutput { Kind = OutKind.Box, BoxName = op, Params = new Dictionary<string, string> { { "IN", arg0 } } };
            // A block call resolves the callee by Id first and then by Name. The box is named
            // after the resolved block, or after the raw operand when neither lookup finds it.
            if (op == "CALL")
            {
                AwlPou pou;
                // Tokens without ":=" are skipped. Quotes and dashes are trimmed from both ends of
                // the name, so "\"IN\":=M1.0" gives IN = M1.0. A repeated name keeps the last
                // value.
                if (!ctx.ById.TryGetValue(arg0, out pou)) ctx.ByName.TryGetValue(arg0, out pou);
                var pars = new Dictionary<string, string>();
                for (int k = 1; k < st.Args.Count; k++)
                {
                    var kv = st.Args[k]; if (!kv.Contains(":=")) continue; var pos = kv.IndexOf(":="); var name = kv.Substring(0, pos).Trim().Trim('"', '-');
                    var raw = kv.Substring(pos + 2).Trim();
                    pars[name] = raw;
                }
                ctx.Summary.CallCount++;
                return new LsOutput { Kind = OutKind.Box, Address = arg0, BoxName = pou != null ? pou.Name : arg0, Params = pars };
            }
            if (op.StartsWith("R_TRIG", StringComparison.OrdinalIgnoreCase) || op.StartsWith("F_TRIG", StringComparison.OrdinalIgnoreCase))
                return new LsOutput { Kind = OutKind.Box, Address = "", BoxName = op, Params = new Dictionary<string, string>() };
            // Needs at least three operands. "TON T1 M0.0 T#5S" gives timer T1 with IN M0.0 and PT
            // T#5S. With fewer operands the statement goes on to MakeBox.
            if ((op == "TON" || op == "TOF" || op == "TP") && st.Args.Count >= 3)
                return new LsOutput { Kind = OutKind.Timer, Address = arg0, TimerType = op, Params = new Dictionary<string, string> { { "IN", st.Args[1] }, { "PT", st.Args[2] } } };
            // MakeBox returns a value on every path, including its default case.
            var box = MakeBox(st, null, null);
            if (box != null) return box;
            return new LsOutput { Kind = OutKind.Coil, CoilType = CoilKind.NoHold, Address = "", Comment = st.Op };
        }
        private static bool ArgFitsParam(string arg, string type) => true;
        /// <summary>
        /// Maps "+", "+I", "+D" and "+R" to ADD and returns every other op unchanged.
        /// </summary>
        private static string BoxName2(string op) => op == "+R"||op=="+D"||op=="+I"?"ADD":op=="+"?"ADD":op;
        /// <summary>
        /// Builds a box from operand positions. Missing operands become "". Binary ops write to the
        /// third operand and unary ops to the second, so "MIN_I a b c" gives MIN(IN1 a, IN2 b) into
        /// c.
        /// </summary>
        private static LsOutput MakeBox(Stmt st, List<Expr> cols, List<List<Expr>> blocks)
        {
            string op = st.Op, a0 = st.Args.Count > 0 ? st.Args[0] : "", a1 = st.Args.Count > 1 ? st.Args[1] : "", a2 = st.Args.Count > 2 ? st.Args[2] : "", a3 = st.Args.Count > 3 ? st.Args[3] : "";
            if (op.StartsWith("+")) return new LsOutput { Kind = OutKind.Box, Address = a1, BoxName = BoxName2(op), Params = new Dictionary<string, string> { { "IN", a0 } } };
            // Comparison boxes keep the operator as their name, for example ">", with the operands
            // as IN1 and IN2 and the third operand as the result address.
            if (op == "==" || op == "<>" || op == ">" || op == "<" || op == ">=" || op == "<=")
                return new LsOutput { Kind = OutKind.Box, Address = a2, BoxName = BoxName2(op), Params = new Dictionary<string, string> { { "IN1", a0 }, { "IN2", a1 } } };
            switch (op)
            {
                // Counters reuse the TimerType field to carry the counter kind.
                case "CTU": return new LsOutput { Kind = OutKind.Counter, Address = a0, TimerType = "CTU", Params = new Dictionary<string,string>{{"CU",a1}} };
                case "CTD": return new LsOutput { Kind = OutKind.Counter, Address = a0, TimerType = "CTD", Params = new Dictionary<string,string>{{"CD",a1}} };
                case "CTUD": return new LsOutput { Kind = OutKind.Counter, Address = a0, TimerType = "CTUD", Params = new Dictionary<string,string>{{"CD",a1},{"PV",a2},{"R",a3}} };
                case "EXCH": return new LsOutput { Kind = OutKind.Box, Address = a1, BoxName = BoxName2("EXCH"), Params = new Dictionary<string,string>{{"IN",a0}} };
                case "MOVE": return new LsOutput { Kind = OutKind.Box, Address = a1, BoxName = BoxName2("MOVE"), Params = new Dictionary<string,string>{{"IN",a0}} };
                case "SQR": case "SQRT": return new LsOutput { Kind = OutKind.Box, Address = a1, BoxName = op, Params = new Dictionary<string,string>{{"IN",a0}} };
                case "NEG": return new LsOutput { Kind = OutKind.Box, Address = a1, BoxName = BoxName2("NEG"), Params = new Dictionary<string,string>{{"IN",a0}} };
                case "NOT": return new LsOutput { Kind = OutKind.Box, Address = a1, BoxName = BoxName2("NOT"), Params = new Dictionary<string,string>{{"IN",a0}} };
                case "INC": case "DEC": return new LsOutput { Kind = OutKind.Box, Address = a1, BoxName = BoxName2(op), Params = new Dictionary<string,string>{{"IN",a0}} };
                case "INV_I": case "INV_D": return new LsOutput { Kind = OutKind.Box, Address = a1, BoxName = "INV", Params = new Dictionary<string,string>{{"IN",a0}} };
                case "NEG_D": case "NEG_I": return new LsOutput { Kind = OutKind.Box, Address = a1, BoxName = "NEG", Params = new Dictionary<string,string>{{"IN",a0}} };
                case "MIN_I": case "MIN_D": case "MIN_R": return new LsOutput { Kind = OutKind.Box, Address = a2, BoxName = "MIN", Params = new Dictionary<string,string>{{"IN1",a0},{"IN2",a1}} };
                case "MAX_I": case "MAX_D": case "MAX_R": return new LsOutput { Kind = OutKind.Box, Address = a2, BoxName = "MAX", Params = new Dictionary<string,string>{{"IN1",a0},{"IN2",a1}} };
                // SEL takes G, IN0 and IN1 from the first three operands and writes its result to
                // the fourth.
                case "SEL": return new LsOutput { Kind = OutKind.Box, Address = a3, BoxName = "SEL", Params = new Dictionary<string,string>{{"G",a0},{"IN0",a1},{"IN1",a2}} };
                // MUX writes to its last operand and takes only the third operand as IN.
                case "MUX": return new LsOutput { Kind = OutKind.Box, Address = st.Args.LastOrDefault() ?? "", BoxName = "MUX", Params = new Dictionary<string,string>{{"IN",a2}} };
                // Unknown ops become a box named after the op, with no address and a single "n"
                // parameter holding the op text.
                default: return new LsOutput { Kind = OutKind.Box, BoxName = op, Params = new Dictionary<string,string>{{"n",op}} };
            }
        }
        /// <summary>
        /// Maps 300 to 1, 305 to 5 and every other number to 0.
        /// </summary>
        private static int TimerBase(int no) => no < 300 ? 0 : (no == 300 ? 1 : (no == 305 ? 5 : 0));
        /// <summary>
        /// Builds a "Kind|negated|ADDRESS" key for each item, with the address trimmed and
        /// upper-cased, and compares the keys. Null or Block items never match.
        /// </summary>
        private static bool SameItem(LsItem a, LsItem b)
        {
            if (a == null || b == null || a.Kind == ItemKind.Block || b.Kind == ItemKind.Block) return false;
            string ta = a.Kind.ToString() + "|" + (a.InternalNegated ? "1":"0") + "|" + (a.Address ?? "").Trim().ToUpperInvariant();
            string tb = b.Kind.ToString() + "|" + (b.InternalNegated ? "1":"0") + "|" + (b.Address ?? "").Trim().ToUpperInvariant();
            return string.Equals(ta, tb, StringComparison.Ordinal);
        }
        /// <summary>
        /// Gives every output its own stage, labelled V1, V2 and so on in order. Each stage's
        /// children repeat the full condition of its row, so a row with two outputs copies its
        /// condition twice.
        /// </summary>
        private static LsRung ToRung(List<AwlRow> rows)
        {
            // No rows means the network held no outputs. The caller counts this as an unknown
            // network.
            if (rows.Count == 0) return null;
            var r = new LsRung { LineNumber = -1 };
            foreach (var row in rows)
                foreach (var o in row.Outs)
                {
                    if (o == null || o.Kind == OutKind.None) continue;
                    var st = new LsStage { Output = o, Label = "V" + (r.Stages.Count + 1) };
                    AddColumnStages(row.Cond, st.Children);
                    r.Stages.Add(st);
                }
            // Null when every output was null or of kind None.
            return r.Stages.Count == 0 ? null : r;
        }
        /// <summary>
        /// Each series column of the condition is expanded in order into the same child list.
        /// </summary>
        private static void AddColumnStages(List<Expr> cols, List<LsStage> outp)
        {
            foreach (var c in cols) AddExprStages(c, outp);
        }
        /// <summary>
        /// A series node is flattened into consecutive sibling stages. An OR node becomes one stage
        /// labelled "OR" whose children are the legs. Each leaf becomes a one-item stage.
        /// </summary>
        private static void AddExprStages(Expr e, List<LsStage> outp)
        {
            if (e == null) return;
            if (e.IsLeaf)
            {
                // Block placeholders from edge contacts are dropped here without adding a stage.
                if (e.Item.Kind != ItemKind.Block) outp.Add(new LsStage { Items = new List<LsItem> { e.Item } });
                return;
            }
            if (e.IsOr)
            {
                var st = new LsStage { Label = "OR" };
                // A leg that is itself an OR stays an OR stage of its own. Every other leg is
                // flattened to a plain series of its leaf items, with Block placeholders removed.
                foreach (var k in e.Kids) if (k.IsOr) AddExprStages(k, st.Children); else st.Children.Add(new LsStage { Items = LegItems(k) });
                outp.Add(st);
                return;
            }
            // Series kids are expanded straight into the caller's list, with no wrapper stage.
            foreach (var k in e.Kids) AddExprStages(k, outp);
        }
        /// <summary>
        /// Collects the leaf items of a leg in order, leaving out Block placeholders. It recurses
        /// through every kid regardless of IsOr, so any OR nested inside the leg comes out as a
        /// plain series of items.
        /// </summary>
        private static List<LsItem> LegItems(Expr e) { return e == null ? null : e.IsLeaf ? e.Item.Kind == ItemKind.Block ? new List<LsItem>() : new List<LsItem> { e.Item } : e.Kids.SelectMany(k => LegItems(k)).Where(x => x.Kind != ItemKind.Block).ToList(); }

        /// <summary>
        /// One parsed statement: the first token as Op, the remaining space-separated tokens as
        /// Args, and the 1-based source line.
        /// </summary>
        private sealed class Stmt
        {
            public string Op;
            public readonly List<string> Args = new List<string>();
            public int Line;
        }

        /// <summary>
        /// One network: its number, header title and statements in source order, with merged
        /// comments stored as COMMENT statements.
        /// </summary>
        private sealed class AwlNet
        {
            public int No;
            public string Title;
            public readonly List<Stmt> Items = new List<Stmt>();
        }

        /// <summary>
        /// One parsed block. Number is the first digit run of Id. Params holds declarations with a
        /// direction and Vars holds the TEMP ones. Title comes from comments before the first
        /// network.
        /// </summary>
        private sealed class AwlPou
        {
            public string Name, Id, Kind;
            public int Number;
            public string Title;
            public readonly List<LsLocalVar> Vars = new List<LsLocalVar>();
            public readonly List<AwlNet> Nets = new List<AwlNet>();
            public readonly List<LsLocalVar> Params = new List<LsLocalVar>();
        }

        /// <summary>
        /// A group of consecutive outputs that share one contact condition, held as a list of
        /// series columns.
        /// </summary>
        private sealed class AwlRow
        {
            public readonly List<Expr> Cond = new List<Expr>();
            public readonly List<LsOutput> Outs = new List<LsOutput>();
        }

        /// <summary>
        /// A logic tree node. It is a leaf when Item is set. Otherwise IsOr decides whether Kids
        /// are parallel branches or a series.
        /// </summary>
        private sealed class Expr
        {
            public LsItem Item;
            public bool IsOr;
            public readonly List<Expr> Kids = new List<Expr>();
            public bool IsLeaf => Item != null;
        }

        /// <summary>
        /// Shared while building rungs: block lookups for resolving CALL targets, and the summary
        /// whose counters are updated.
        /// </summary>
        private sealed class Ctx
        {
            public readonly Dictionary<string, AwlPou> ById = new Dictionary<string, AwlPou>();
            public readonly Dictionary<string, AwlPou> ByName = new Dictionary<string, AwlPou>();
            public AwlImportSummary Summary;
        }
    }
}
