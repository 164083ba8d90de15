/*
 * Imports a PLC from a running TIA Portal. Run locates the Openness assembly, attaches, lets the
 * caller pick a PLC, exports it to a temp folder and passes that folder to Convert. Convert reads
 * every XML file and sends tag tables to AddTags, global DBs to ToDataBlock and LAD/SCL blocks to
 * ToBlock. LAD networks are rebuilt into rungs by the nested LadNet class from their parts and
 * wires. The result is a PlcProject holding the ladder/SCL structure as JSON. Counts and messages
 * collect in a TiaImportSummary: Warn also raises the warning count, while Note only records.
 * LogicParser.Pous is static and is refilled on each Convert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 从 TIA Portal 导入：经 Openness 连到正在运行的 TIA Portal，选一个 PLC，导出其变量表与程序块（TIA 的 XML），
    /// 再转换成项目：变量 → 监控项，全局 DB → 数据块，LAD 块 → LS 块与梯级，SCL 块 → SCL 区段。OB1 是主块。
    /// </summary>
    internal static class TiaImporter
    {
        /// <summary>LAD 网络里作条件的元件。</summary>
        private static readonly string[] Conditions = { "Contact", "PContact", "NContact", "Not", "O", "Eq", "Ne", "Gt", "Ge", "Lt", "Le" };
        /// <summary>能转换的输出元件：线圈、传送、块调用，与 LsCompiler 的 IEC 指令框（实例与引脚作实参，Q 接后面的输出）；其余元件不支持。</summary>
        private static readonly string[] Outputs = { "Coil", "PCoil", "NCoil", "SCoil", "RCoil", "Move", "Call", "TON", "TOF", "CTU", "CTD", "R_TRIG", "F_TRIG" };
        /// <summary>DB 成员的字节数；BOOL 按位排，STRING[n] 占 n+2 字节。</summary>
        private static readonly Dictionary<string, int> Sizes = new Dictionary<string, int>
        {
            { "BYTE", 1 }, { "CHAR", 1 }, { "SINT", 1 }, { "USINT", 1 }, { "INT", 2 }, { "UINT", 2 }, { "WORD", 2 },
            { "DINT", 4 }, { "UDINT", 4 }, { "DWORD", 4 }, { "REAL", 4 }, { "TIME", 4 }, { "LREAL", 8 },
        };
        /// <summary>块接口的区 → LS 局部变量种类（Static 与 Constant 都是块帧里保持的变量；Return 不导入）。</summary>
        private static readonly Dictionary<string, string> VarKinds = new Dictionary<string, string>
        {
            { "Input", "VAR_INPUT" }, { "Output", "VAR_OUTPUT" }, { "InOut", "VAR_IN_OUT" }, { "Temp", "VAR_TEMP" }, { "Constant", "CONSTANT" }, { "Static", "CONSTANT" },
        };

        /// <summary>导入任务（在 TiaExportProgressForm 里运行）：成功时 project 为导入的新项目。</summary>
        public static bool Run(Func<List<PlcUnit>, PlcUnit> pick, Action<string> log, TiaImportSummary summary, out PlcProject project)
        {
            // Cleared first, so every early false return leaves the out value null.
            project = null;
            log("查找 TIA Portal Openness...");
            // Takes the first candidate directory that holds the base assembly, or null if none
            // does.
            string api = TiaOpenness.ApiCandidates().Select(a => a.Value).FirstOrDefault(TiaOpenness.HasBaseAssembly);
            if (api == null) return Fail(summary, "未找到 TIA Portal Openness（" + TiaOpenness.BaseAssembly + "）。", log);
            log("载入 " + Path.Combine(api, TiaOpenness.BaseAssembly));
            // The using block disposes the portal connection even if export or conversion throws.
            // A null from Attach is handled inside.
            using (IDisposable portal = TiaOpenness.Attach(api))
            {
                if (portal == null) return Fail(summary, "没有正在运行的 TIA Portal：请先启动 TIA Portal 并打开项目。", log);
                List<PlcUnit> plcs = TiaOpenness.ListPlcs(portal);
                log("已连接 TIA Portal，PLC：" + string.Join("，", plcs));
                PlcUnit plc = pick(plcs);
                // A null pick gives a message that distinguishes a project with no PLCs from no
                // PLC being chosen.
                if (plc == null) return Fail(summary, plcs.Count == 0 ? "项目里没有 PLC。" : "未选择 PLC。", log);
                summary.ProjectName = plc.ProjectName + "_" + plc.Name;
                // The export folder sits under the temp directory, named like "Proj_PLC_1" after
                // project and PLC.
                string folder = Path.Combine(Path.GetTempPath(), "S7Simulator.tia", summary.ProjectName);
                // Deleted first because Convert reads every XML file below the folder, so
                // leftovers from an earlier export would be imported again.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                log("导出 " + plc + " 到 " + folder);
                // Each export that failed becomes a warning, and the import goes on with what was
                // exported.
                foreach (string failed in TiaOpenness.Export(plc, folder, log)) Warn(summary, failed, log);
                project = Convert(folder, summary, log);
            }
            // Returns true even when warnings or skipped networks were recorded. Only the earlier
            // checks return false.
            log(summary.Short);
            return true;
        }

        /// <summary>把目录（含子目录）里 TIA 导出的 XML 文件转换成项目，各项数目记入 s。</summary>
        internal static PlcProject Convert(string folder, TiaImportSummary s, Action<string> log)
        {
            s.SourcePath = folder;
            // Sorted by ordinal path so the order of processing, and of the blocks, is the same on
            // every run. Each root's first element other than Engineering is taken as the exported
            // object.
            List<XElement> docs = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => XDocument.Load(f).Root.Elements().First(e => e.Name.LocalName != "Engineering")).ToList();
            // SCL 与 LAD 里的调用只认导出里的 FB/FC
            LogicParser.Pous.Clear();
            // The FB/FC names are collected before any block is converted, because a LAD Call
            // output checks LogicParser.IsPou while its block is built.
            foreach (XElement d in docs)
                if (d.Name.LocalName == "SW.Blocks.FB" || d.Name.LocalName == "SW.Blocks.FC") LogicParser.Pous.Add(Attr(d, "Name"));
            var ls = new LsProject { Name = s.ProjectName, Sections = new List<LsSection>(), Blocks = new List<LsBlock>() };
            var watch = new List<WatchItem>();
            foreach (XElement d in docs)
            {
                string kind = d.Name.LocalName, lang = Attr(d, "ProgrammingLanguage");
                // Each document kind is converted once. Anything else, such as an STL block or an
                // instance DB, becomes a warning.
                if (kind == "SW.Tags.PlcTagTable") AddTags(d, watch, s, log);
                else if (kind == "SW.Blocks.GlobalDB") ls.DataBlocks.Add(ToDataBlock(d, s, log));
                else if ((kind == "SW.Blocks.OB" || kind == "SW.Blocks.FB" || kind == "SW.Blocks.FC") && (lang == "LAD" || lang == "SCL"))
                {
                    LsBlock b = ToBlock(d, s, log);
                    // OB1 becomes the main program, replacing the project's sections and locals.
                    // Every other OB, FB and FC is added as a separate block.
                    if (b.Type == "OB" && b.Number == 1) { ls.Sections = b.Sections; ls.LocalVars = b.LocalVars; ls.MainObName = b.Name; ls.MainObNumber = 1; }
                    else ls.Blocks.Add(b);
                }
                else Warn(s, Attr(d, "Name") + "（" + kind + " " + lang + "）未导入：只导入变量表、全局 DB 与 LAD/SCL 块。", log);
            }
            // LadderJson carries the whole converted LS project. The rule list starts empty.
            return new PlcProject
            {
                Name = s.ProjectName, Description = "从 TIA Portal 导入：" + folder, WatchItems = watch, Rules = new List<SimRule>(),
                LadderJson = JsonConvert.SerializeObject(ls), LogicMode = 1,
            };
        }

        /// <summary>变量表 → 监控项：%MW10 → M10（类型另记），%I0.0 → I0.0。</summary>
        private static void AddTags(XElement table, List<WatchItem> watch, TiaImportSummary s, Action<string> log)
        {
            foreach (XElement t in table.Descendants("SW.Tags.PlcTag"))
            {
                string name = Attr(t, "Name"), type = Attr(t, "DataTypeName");
                // Strips the % and the size letter for I, Q and M addresses, e.g. "%MW10" → "M10"
                // and "%I0.0" → "I0.0". Other addresses pass unchanged, and a missing address
                // becomes "".
                string addr = Regex.Replace(Attr(t, "LogicalAddress") ?? "", "^%([IQM])[XBWD]?", "$1");
                // The TIA type name is matched case-insensitively to S7DataType. A tag of an
                // unknown type is skipped and not counted.
                if (!Enum.TryParse(type, true, out S7DataType dt)) { Warn(s, "变量 " + name + " 的类型 " + type + " 不支持，未导入。", log); continue; }
                watch.Add(new WatchItem { Name = name, Address = addr, DataType = dt });
                // The summary keeps name→address and name→type pairs beside the watch items.
                s.Tags.Add(new KeyValuePair<string, string>(name, addr));
                s.TagTypes.Add(new KeyValuePair<string, string>(name, type));
                s.TagCount++;
            }
            log("已转换变量表 " + Attr(table, "Name"));
        }

        /// <summary>全局 DB 的 Static 区 → 数据块成员，偏移按 S7 标准 DB 排（BOOL 连续按位，字以上从偶数字节起）。</summary>
        private static LsDataBlock ToDataBlock(XElement d, TiaImportSummary s, Action<string> log)
        {
            var db = new LsDataBlock { Name = Attr(d, "Name"), Number = int.Parse(Attr(d, "Number")), Members = new List<LsDbMember>() };
            // off is the current byte offset and bit the next free bit in that byte.
            int off = 0, bit = 0;
            // Only direct members of the Static section are laid out. Other sections of the DB are
            // not read.
            foreach (XElement m in Named(d, "Section").Where(x => (string)x.Attribute("Name") == "Static").SelectMany(x => x.Elements()))
            {
                // The type is upper-cased so "Bool" and "BOOL" match the same case and the Sizes
                // keys.
                string name = (string)m.Attribute("Name"), type = ((string)m.Attribute("Datatype")).ToUpperInvariant();
                // Matches "STRING" and "STRING[n]", capturing n when present.
                Match str = Regex.Match(type, @"^STRING(?:\[(\d+)\])?$");
                if (type == "BOOL")
                {
                    // Consecutive BOOLs fill one byte, e.g. three of them in DB1 get DB1.0.0,
                    // DB1.0.1 and DB1.0.2.
                    db.Members.Add(new LsDbMember { Name = name, Type = type, Address = "DB" + db.Number + "." + off + "." + bit, Offset = off, Bit = bit });
                    // After the eighth bit the next BOOL starts a new byte.
                    if (++bit == 8) { off++; bit = 0; }
                }
                else if (Sizes.TryGetValue(type, out int size) || str.Success)
                {
                    // A non-BOOL member after BOOLs starts at the next whole byte.
                    if (bit > 0) { off++; bit = 0; }
                    // A STRING without a length has 254 characters. Two header bytes are added,
                    // e.g. STRING[10] takes 12.
                    if (str.Success) size = (str.Groups[1].Success ? int.Parse(str.Groups[1].Value) : 254) + 2;
                    // Multi-byte members start on an even byte. For example, after one BOOL at 0.0
                    // an INT moves to byte 1, is aligned to 2, and the next member starts at 4.
                    if (size > 1) off += off % 2;
                    // Strings are recorded as S7STRING. Non-BOOL members carry only an offset, not
                    // an address text.
                    db.Members.Add(new LsDbMember { Name = name, Type = str.Success ? "S7STRING" : type, Offset = off });
                    off += size;
                }
                else { Warn(s, "数据块 " + db.Name + " 的成员 " + name + "（" + type + "）不支持，未导入。", log); continue; }
                // Skipped members do not reach this line, so only imported members are counted.
                s.DbMemberCount++;
            }
            s.DbCount++;
            log("已转换数据块 " + db.Name + "（DB" + db.Number + "）");
            return db;
        }

        /// <summary>OB/FB/FC → LS 块：接口 → 局部变量，每个网络一个区段（LAD 的梯级，或 SCL 文本）。</summary>
        private static LsBlock ToBlock(XElement d, TiaImportSummary s, Action<string> log)
        {
            string lang = Attr(d, "ProgrammingLanguage");
            var b = new LsBlock
            {
                Name = Attr(d, "Name"), Type = d.Name.LocalName.Substring("SW.Blocks.".Length), Number = int.Parse(Attr(d, "Number")),
                Kind = lang == "SCL" ? "scl" : "rungs", LocalVars = new List<LsLocalVar>(), Sections = new List<LsSection>(),
            };
            // Only interface sections listed in VarKinds become locals. Return and any other
            // section are ignored.
            foreach (XElement sec in Named(d, "Section"))
                if (VarKinds.TryGetValue((string)sec.Attribute("Name"), out string kind))
                    foreach (XElement m in sec.Elements()) b.LocalVars.Add(new LsLocalVar((string)m.Attribute("Name"), (string)m.Attribute("Datatype"), kind));
            // n counts every compile unit, including skipped ones, so "网络 3" matches the network's
            // position in TIA.
            int n = 0;
            foreach (XElement cu in d.Descendants("SW.Blocks.CompileUnit"))
            {
                string where = b.Name + " 网络 " + ++n;
                // Uses the first non-empty Title text in any language, otherwise the
                // block-and-network label.
                string title = cu.Descendants("MultilingualText").Where(t => (string)t.Attribute("CompositionName") == "Title")
                    .Descendants("Text").Select(t => t.Value).FirstOrDefault(t => t.Length > 0) ?? where;
                // The first child of NetworkSource decides how the unit is converted.
                XElement src = cu.Element("AttributeList")?.Element("NetworkSource")?.Elements().FirstOrDefault();
                // StructuredText becomes an SCL section. A FlgNet becomes a ladder section only
                // when the unit's language is LAD. Any other network is counted as ignored and
                // noted.
                if (src != null && src.Name.LocalName == "StructuredText") b.Sections.Add(new LsSection { Name = title, SclSource = SclSourceRenderer.Render(src) });
                else if (src != null && src.Name.LocalName == "FlgNet" && Attr(cu, "ProgrammingLanguage") == "LAD") AddNetwork(b, title, src, s, where, log);
                else { s.IgnoredNetCount++; Note(s, where + "：" + (src == null ? "空网络" : Attr(cu, "ProgrammingLanguage") + " 网络") + "，已跳过。", log); }
            }
            // Counted by the block's language, not by the kind of its networks.
            if (lang == "SCL") s.SclBlockCount++; else s.BlockCount++;
            log("已转换 " + b.Type + " " + b.Name + "（" + lang + "）");
            return b;
        }

        /// <summary>一个 LAD 网络 → 一个梯形图区段；转换不了的网络整个跳过，它的数目不计入。</summary>
        private static void AddNetwork(LsBlock b, string title, XElement flgNet, TiaImportSummary s, string where, Action<string> log)
        {
            // A network-local summary gathers counts, so they are merged into s only if the whole
            // network converts. A NotSupportedException leaves s with just the ignored count.
            var n = new TiaImportSummary();
            try
            {
                List<LsRung> rungs = new LadNet(flgNet, n, where).Rungs();
                b.Sections.Add(new LsSection { Lang = "lad", Name = title, Rungs = rungs });
                // Rung, part, call and unsupported counts from the converted network are added to
                // the import totals.
                s.RungCount += rungs.Count; s.PartCount += n.PartCount; s.CallCount += n.CallCount; s.UnsupCount += n.UnsupCount;
                foreach (string m in n.Messages) Note(s, m, log);
            }
            catch (NotSupportedException ex) { s.IgnoredNetCount++; Note(s, where + "：" + ex.Message + "，已跳过。", log); }
        }

        /// <summary>
        /// LAD 网络（FlgNet）：元件与连线。每个输出元件连同流到它的条件（串联的级）成一条梯级；
        /// 条件相同的输出并联在同一梯级（Parallel），接在另一输出之后的串在那条梯级上（Chain）。
        /// </summary>
        private sealed class LadNet
        {
            /// <summary>UId → Access / Part / Call。</summary>
            private readonly Dictionary<string, XElement> _parts = new Dictionary<string, XElement>();
            /// <summary>连线终点 "UId.引脚" → 起点；起点 → 第一个终点。</summary>
            private readonly Dictionary<string, XElement> _from = new Dictionary<string, XElement>(), _to = new Dictionary<string, XElement>();
            /// <summary>连线起点 → 流到那里的条件；同一起点共用同一个列表。</summary>
            private readonly Dictionary<string, List<LsStage>> _flow = new Dictionary<string, List<LsStage>>();
            /// <summary>梯级；条件 → 梯级；输出元件的 UId → 它所在的梯级。</summary>
            private readonly List<LsRung> _rungs = new List<LsRung>();
            /// <summary>
            /// Keyed by list reference. Outputs fed from the same wire source receive the same
            /// cached list from Flow, and so land on the same rung.
            /// </summary>
            private readonly Dictionary<List<LsStage>, LsRung> _byFlow = new Dictionary<List<LsStage>, LsRung>();
            /// <summary>
            /// Records where each output was placed, so Place never puts an output twice and
            /// chained outputs can find their predecessor's rung.
            /// </summary>
            private readonly Dictionary<string, LsRung> _byPart = new Dictionary<string, LsRung>();
            private readonly TiaImportSummary _s;
            private readonly string _where;

            public LadNet(XElement flgNet, TiaImportSummary s, string where)
            {
                _s = s;
                _where = where;
                // Indexes every child of Parts by UId, including operand Access elements.
                foreach (XElement p in Named(flgNet, "Parts").SelectMany(x => x.Elements())) _parts[Uid(p)] = p;
                foreach (XElement w in Named(flgNet, "Wires").SelectMany(x => x.Elements()))
                {
                    // The first child of a wire is its source. Every later child is a destination.
                    XElement src = w.Elements().First();
                    foreach (XElement dst in w.Elements().Skip(1))
                    {
                        // A destination pin that appears in several wires keeps the last source.
                        _from[Key(dst)] = src;
                        // Only the first destination of a source is kept, which is enough for
                        // reading output operands.
                        if (!_to.ContainsKey(Key(src))) _to[Key(src)] = dst;
                    }
                }
            }

            public List<LsRung> Rungs()
            {
                // Each output element is placed, whether it is supported or not. Output
                // substitutes an "un" entry for unsupported ones.
                foreach (XElement p in _parts.Values.Where(IsOutput)) Place(p);
                // A network with no outputs throws, and AddNetwork skips it.
                if (_rungs.Count == 0) throw new NotSupportedException("网络里没有输出");
                return _rungs;
            }

            /// <summary>把输出 p 放进梯级（它前面的输出先放）。</summary>
            private void Place(XElement p)
            {
                // An output may already be placed as the predecessor of a chained output.
                if (_byPart.ContainsKey(Uid(p))) return;
                XElement src = PowerIn(p);
                // before is the part whose output pin feeds p. It is null when power comes from
                // the rail or nothing.
                XElement before = src != null && src.Name.LocalName == "NameCon" ? _parts[Uid(src)] : null;
                LsRung r;
                List<LsStage> flow;
                // Three placements are possible. If p follows another output, p is chained after
                // that output's rung. If p shares an existing condition list, p is added in
                // parallel on that rung. Otherwise p starts a new rung with cloned stages.
                if (before != null && IsOutput(before)) { Place(before); (r = _byPart[Uid(before)]).Chain.Add(Output(p)); }
                else if (_byFlow.TryGetValue(flow = Flow(src), out r)) (r.Parallel ?? (r.Parallel = new List<LsOutput>())).Add(Output(p));
                else _rungs.Add(_byFlow[flow] = r = LsRung.Make(Output(p), flow.Select(st => st.Clone()).ToArray()));
                // Every branch ends with p's rung recorded here.
                _byPart[Uid(p)] = r;
            }

            /// <summary>流到连线起点 src 的条件；src 为 null 或左母线时为空。</summary>
            private List<LsStage> Flow(XElement src)
            {
                // A null source and the power rail both use the key "rail", which gives an empty
                // condition list.
                string key = src == null ? "rail" : Key(src);
                // Caching returns the same list instance for the same source. _byFlow and the
                // shared-prefix test in Or rely on this.
                if (_flow.TryGetValue(key, out List<LsStage> f)) return f;
                if (key == "rail") return _flow[key] = new List<LsStage>();
                XElement p = _parts[Uid(src)];
                // An O part merges its inputs into one parallel stage.
                if (PartName(p) == "O") return _flow[key] = Or(p);
                LsItem it = Item(p);
                List<LsStage> before = Flow(PowerIn(p));
                // A condition part appends its item to a copy of its input's list, so the cached
                // list is not changed. A pass-through part returns its input list unchanged.
                return _flow[key] = it == null ? before : new List<LsStage>(before) { LsStage.Single(it) };
            }

            /// <summary>O（并联）：各支路去掉共同的前段后须各剩一个元件，合成一个并联级。</summary>
            private List<LsStage> Or(XElement o)
            {
                // Collects the condition list of every wire into an "in" pin of the O part, in
                // pin-name order.
                List<List<LsStage>> legs = _from.Where(kv => kv.Key.StartsWith(Uid(o) + ".in")).OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => Flow(kv.Value)).ToList();
                // k counts the leading stages that all legs share by reference. For legs [S, A]
                // and [S, B], k is 1 and the result is [S, parallel(A, B)].
                int k = 0;
                while (k < legs[0].Count && legs.All(l => l.Count > k && ReferenceEquals(l[k], legs[0][k]))) k++;
                // Each leg must end in exactly one stage holding one item after the shared prefix.
                // Anything else rejects the network.
                if (legs.Any(l => l.Count != k + 1 || l[k].Items.Count != 1)) throw new NotSupportedException("并联支路里有串联或嵌套的元件");
                List<LsStage> r = legs[0].Take(k).ToList();
                r.Add(LsStage.Parallel(legs.Select(l => l[k].Items[0]).ToArray()));
                return r;
            }

            /// <summary>元件的能流输入：en，否则第一个不接操作数的输入（触点、线圈的 in，比较的 pre）。</summary>
            private XElement PowerIn(XElement p)
            {
                // A box's en pin carries its power flow.
                if (_from.TryGetValue(Uid(p) + ".en", out XElement en)) return en;
                // Otherwise takes the first incoming wire whose source is not an operand
                // (IdentCon), i.e. a wire from the rail or another part.
                return _from.Where(kv => kv.Key.StartsWith(Uid(p) + ".") && kv.Value.Name.LocalName != "IdentCon").Select(kv => kv.Value).FirstOrDefault();
            }

            /// <summary>条件元件 → LS 元件；线圈、传送与调用让能流通过（null）；不支持的元件记作 un。</summary>
            private LsItem Item(XElement p)
            {
                string uid = Uid(p), name = PartName(p);
                LsItem it;
                switch (name)
                {
                    // A contact with a Negated child becomes normally closed ("nc"), otherwise
                    // normally open.
                    case "Contact": it = new LsItem(Named(p, "Negated").Any() ? "nc" : "no", Opd(uid, "operand")); break;
                    case "PContact": it = LsItem.Edge("p", Opd(uid, "operand")); break;
                    case "NContact": it = LsItem.Edge("n", Opd(uid, "operand")); break;
                    case "Not": it = LsItem.Not(); break;
                    case "Eq": case "Ne": case "Gt": case "Ge": case "Lt": case "Le":
                        // Comparisons keep both operands, the upper-cased name (e.g. "EQ") and the
                        // first TemplateValue text.
                        it = LsItem.Cmp(name.ToUpperInvariant(), Opd(uid, "in1"), Opd(uid, "in2"), Named(p, "TemplateValue").Select(t => t.Value).FirstOrDefault());
                        break;
                    // Reaching a box here means a condition follows its Q output, which this
                    // conversion rejects.
                    case "TON": case "TOF": case "CTU": case "CTD": case "R_TRIG": case "F_TRIG": throw new NotSupportedException(name + " 的输出后接触点");
                    // Supported outputs let power pass (null). Unknown parts become an "un" item
                    // and are not counted.
                    default: return Supported(p) ? null : new LsItem("un", name);
                }
                // Only recognised condition parts are counted.
                _s.PartCount++;
                return it;
            }

            private LsOutput Output(XElement p)
            {
                string uid = Uid(p), name = PartName(p), opd = Opd(uid, "operand");
                LsOutput o;
                // An unsupported part, including a negated coil, is routed to the default branch.
                switch (Supported(p) ? name : "")
                {
                    // The third argument of a coil is 0 for a plain coil, 1 for P and 2 for N.
                    case "Coil": o = LsOutput.Make("coil", opd, 0); break;
                    case "PCoil": o = LsOutput.Make("coil", opd, 1); break;
                    case "NCoil": o = LsOutput.Make("coil", opd, 2); break;
                    case "SCoil": o = LsOutput.Make("set", opd, 0); break;
                    case "RCoil": o = LsOutput.Make("rset", opd, 0); break;
                    // Move uses only in and out1. Any further outN pins are not carried over.
                    case "Move": o = new LsOutput { T = "mog", C = Opd(uid, "in"), D = Opd(uid, "out1") }; break;
                    case "Call":
                        XElement ci = Named(p, "CallInfo").First();
                        o = new LsOutput { T = "call", A = (string)ci.Attribute("Name") };
                        // A call argument is kept only if its parameter pin is wired to an
                        // operand.
                        o.Args = Named(ci, "Parameter").Select(a => LsCallArg.Make((string)a.Attribute("Name"), Opd(uid, (string)a.Attribute("Name")))).Where(a => a.Value != null).ToList();
                        // A call to a block outside the export is marked Unsup and reported, but
                        // still placed as a call.
                        if (!LogicParser.IsPou(o.A)) { o.Unsup = true; return Unsupported(o, "调用的块 " + o.A + " 不在导出里"); }
                        _s.CallCount++;
                        break;
                    case "TON": case "TOF": case "CTU": case "CTD": case "R_TRIG": case "F_TRIG":
                        XElement inst = Named(p, "Instance").FirstOrDefault();
                        // An IEC box becomes a call with its instance symbol as the Instance
                        // argument.
                        o = new LsOutput { T = "call", A = name, R = "relay", Args = new List<LsCallArg> { LsCallArg.Make("Instance", inst == null ? null : SymbolText(inst, inst)) } };
                        // Every pin of the box that has a wire in either direction and an operand
                        // is added as an argument, each pin once.
                        o.Args.AddRange(_from.Keys.Concat(_to.Keys).Where(k => k.StartsWith(uid + ".")).Select(k => k.Substring(uid.Length + 1)).Distinct()
                            .Select(pin => LsCallArg.Make(pin, Opd(uid, pin))).Where(a => a.Value != null));
                        break;
                    default: return Unsupported(new LsOutput { T = "un", A = name }, "不支持的元件 " + name);
                }
                _s.PartCount++;
                return o;
            }

            private LsOutput Unsupported(LsOutput o, string what)
            {
                _s.UnsupCount++;
                _s.Messages.Add(_where + "：" + what + "，已跳过。");
                return o;
            }

            /// <summary>取反线圈不支持。</summary>
            private static bool Supported(XElement p)
            {
                // Outputs limits supported parts to those listed there. A Coil with a Negated
                // child is excluded.
                return Outputs.Contains(PartName(p)) && !(PartName(p) == "Coil" && Named(p, "Negated").Any());
            }

            /// <summary>引脚上接的操作数：输入看连线起点，输出看终点；没接操作数时为 null。全局符号 "Data".Speed → Data.Speed，局部 → #名。</summary>
            private string Opd(string uid, string pin)
            {
                // Input pins are found through _from and output pins through _to. A pin wired to
                // another part and not to an operand gives null.
                if (!_from.TryGetValue(uid + "." + pin, out XElement c) && !_to.TryGetValue(uid + "." + pin, out c) || c.Name.LocalName != "IdentCon") return null;
                XElement a = _parts[Uid(c)];
                XElement sym = Named(a, "Symbol").FirstOrDefault();
                // Returns the symbol text, or the constant value when the operand has no Symbol.
                return sym == null ? Named(a, "ConstantValue").Select(v => v.Value).FirstOrDefault() : SymbolText(a, sym);
            }

            /// <summary>符号的各段 Component 用点连起来；局部变量加 #。</summary>
            private static string SymbolText(XElement scoped, XElement symbol)
            {
                // Components Data and Speed give "Data.Speed". A LocalVariable scope adds "#",
                // e.g. "#x".
                return ((string)scoped.Attribute("Scope") == "LocalVariable" ? "#" : "") + string.Join(".", Named(symbol, "Component").Select(x => (string)x.Attribute("Name")));
            }

            /// <summary>
            /// Anything that is neither an operand nor a condition counts as an output, including
            /// unknown parts.
            /// </summary>
            private static bool IsOutput(XElement p) { return p.Name.LocalName != "Access" && !Conditions.Contains(PartName(p)); }

            /// <summary>
            /// A Call element is identified by its element name, other parts by their Name
            /// attribute.
            /// </summary>
            private static string PartName(XElement p) { return p.Name.LocalName == "Call" ? "Call" : (string)p.Attribute("Name"); }
            private static string Uid(XElement e) { return (string)e.Attribute("UId"); }
            /// <summary>
            /// Pin keys look like "21.in". The power rail has the single key "rail".
            /// </summary>
            private static string Key(XElement con) { return con.Name.LocalName == "Powerrail" ? "rail" : Uid(con) + "." + (string)con.Attribute("Name"); }
        }

        /// <summary>SimaticML 的属性：AttributeList 下的同名元素。</summary>
        private static string Attr(XElement e, string name)
        {
            // Returns the text of the AttributeList child, or null when the attribute is absent.
            XElement a = e.Element("AttributeList")?.Element(name);
            return a == null ? null : a.Value;
        }

        /// <summary>按本地名找后代（接口与网络在各自的命名空间里）。</summary>
        private static IEnumerable<XElement> Named(XElement e, string local)
        {
            // Searches all depths and compares only local names, so namespaced interface and
            // network elements match.
            return e.Descendants().Where(x => x.Name.LocalName == local);
        }

        private static void Note(TiaImportSummary s, string message, Action<string> log)
        {
            s.Messages.Add(message);
            log(message);
        }

        /// <summary>
        /// Warnings are counted as well as recorded and logged, unlike notes.
        /// </summary>
        private static void Warn(TiaImportSummary s, string message, Action<string> log)
        {
            s.WarnCount++;
            Note(s, message, log);
        }

        /// <summary>
        /// Returns false so that callers can end with return Fail(...).
        /// </summary>
        private static bool Fail(TiaImportSummary s, string message, Action<string> log)
        {
            Note(s, message, log);
            return false;
        }
    }
}
