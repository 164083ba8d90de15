/*
 * Holds the JSON-serialized model of a ladder-logic network: contacts and comparisons (LsItem) are
 * grouped into series stages (LsStage), spans (LsSpan) cover ranges of stages, and outputs
 * (LsOutput) sit on a rung (LsRung) as one main Out followed by the Chain list and then the
 * Parallel list. Sections (LsSection) hold either rungs or SCL source, and LsLocalVar describes
 * one block-local variable. LsRung flattens its content into a node list whose positions drive
 * InsertAfterNode, RemoveNode and NodeIndexOf*. That list is rebuilt on every call, so a node
 * index is only valid until the rung is next changed. Every Clone method deep-copies its nested
 * lists.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace zenrelin.S7Simulator {
internal sealed class LsItem { // 触点/边沿/比较
 [JsonProperty("t")]          public string T;   // no | nc | not | wire | p | n | cmp | un
 [JsonProperty("a")]          public string A;   // 地址类 t
 [JsonProperty("op")]         public string Op;  // cmp 符号
 [JsonProperty("b")]          public string B;   // cmp 右操作数
 [JsonProperty("cdt", NullValueHandling = NullValueHandling.Ignore)] public string Cdt; // cmp 操作数类型
 /// <summary>
 /// Read-only alias of Cdt, marked JsonIgnore so the operand type is written only once, under
 /// "cdt".
 /// </summary>
 [JsonIgnore] public string Dt { get { return Cdt; } }
 public LsItem() { }
 public LsItem(string t, string a) { T = t; A = a; }
 public static LsItem No(string a) { return new LsItem("no", a); }
 public static LsItem Nc(string a) { return new LsItem("nc", a); }
 public static LsItem Not() { return new LsItem("not", null); }
 public static LsItem Wire() { return new LsItem("wire", null); }
 /// <summary>
 /// The kind string t is stored exactly as passed, so the caller decides which edge kind the item
 /// is.
 /// </summary>
 public static LsItem Edge(string t, string a) { return new LsItem(t, a); }
 /// <summary>
 /// The left operand goes in A and the right one in B. With no dt, Cdt stays null and the "cdt" key
 /// is left out of the JSON.
 /// </summary>
 public static LsItem Cmp(string op, string a, string b, string dt = null) { return new LsItem("cmp", a) { Op = op, B = b, Cdt = dt }; }
 /// <summary>
 /// Copies all five fields; strings are immutable, so the copy shares nothing that can change.
 /// </summary>
 public LsItem Clone() { return new LsItem { T = T, A = A, Op = Op, B = B, Cdt = Cdt }; }
}
internal sealed class LsStage {            // 列=级; 列内“,”= items 平行, 串联=堆叠级
 [JsonProperty("kind")]       public string Kind; // single | parallel
 [JsonProperty("items")]      public List<LsItem> Items;
 public static LsStage Single(LsItem it) { return new LsStage { Kind = "single", Items = new List<LsItem> { it } }; }
 public static LsStage Parallel(params LsItem[] items) { return new LsStage { Kind = "parallel", Items = new List<LsItem>(items) }; }
 /// <summary>
 /// A "parallel" stage with only one item counts as not parallel here, and so does one with null
 /// Items.
 /// </summary>
 public bool IsParallel { get { return Kind == "parallel" && Items != null && Items.Count > 1; } }
 /// <summary>
 /// A null Items list becomes an empty list in the copy rather than staying null.
 /// </summary>
 public LsStage Clone() { var l = new LsStage { Kind = Kind, Items = new List<LsItem>() }; if (Items != null) foreach (var i in Items) l.Items.Add(i.Clone()); return l; }
}
internal sealed class LsCallArg { // 指令调用实参
 [JsonProperty("n")] public string Name;  // 形参名
 [JsonProperty("v")] public string Value; // 实参(支持 #常量/D0/#t1 本地/T1 定时器/C0 计数器/P#DB1.DBX0.0 等)
 public LsCallArg() { }
 public static LsCallArg Make(string name, string value) { return new LsCallArg { Name = name, Value = value }; }
 public LsCallArg Clone() { return new LsCallArg { Name = Name, Value = Value }; }
 /// <summary>
 /// RET_VAL and RETURN match in any case, while the prefixed form matches only as exactly
 /// "#RET_VAL".
 /// </summary>
 public static bool IsReturnParam(string name) { return !string.IsNullOrEmpty(name) && (name.Equals("RET_VAL", StringComparison.OrdinalIgnoreCase) || name.Equals("RETURN", StringComparison.OrdinalIgnoreCase) || name == "#RET_VAL"); }
}
internal sealed class LsOutput {           // 线圈/输出
 [JsonProperty("t")]          public string T;   // coil | set | rset | ro_bool | mog | cmd | un | call
 [JsonProperty("a")]          public string A;
 [JsonProperty("p")]          public int P;      // 1=上升/2=下降
 [JsonProperty("r")]          public string R;   // free | relay
 [JsonProperty("b")]          public string B;   // 可选 BOOL 条件地址 M0.2
 public bool ShouldSerializeD() { return true; }
 [JsonProperty("c")]          public string C;   // mog 常量
 [JsonProperty("d", NullValueHandling = NullValueHandling.Ignore)]          public string D;   // mog 目的
 [JsonProperty("cmd", NullValueHandling = NullValueHandling.Ignore)]        public string Cmd; // cmd 子类型: copy|inc|dec|mul|div|mod|sqrt|scale|un_scale|fill|p_to_q|block_copy|call
 [JsonProperty("src", NullValueHandling = NullValueHandling.Ignore)]        public string Src;
 [JsonProperty("dst", NullValueHandling = NullValueHandling.Ignore)]        public string Dst;
 [JsonProperty("unsup", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Unsup; // Cmd="call" 时: 不支持, 跳过
 [JsonProperty("args", NullValueHandling = NullValueHandling.Ignore)]       public List<LsCallArg> Args; // Cmd="call": 多参数(形参名+值, 值支持 D0/#常量/P#DB1.DBX0.0 等)
 [JsonProperty("g")]          public int Gap;    // 输出间隔
 [JsonProperty("cond", NullValueHandling = NullValueHandling.Ignore)] public List<LsStage> Cond; // 输出支路前置梯级
 /// <summary>
 /// An empty Cond list is omitted from the JSON just like a null one.
 /// </summary>
 public bool ShouldSerializeCond() { return Cond != null && Cond.Count > 0; }
 [JsonProperty("nb", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool NoBusFlow; // 输出节点“无能流”
 public LsOutput() { }
 public static LsOutput Make(string t, string a, int p) { return new LsOutput { T = t, A = a, P = p }; }
 /// <summary>
 /// Args and Cond are copied item by item, so editing the clone's arguments or condition stages
 /// leaves the source unchanged.
 /// </summary>
 public LsOutput Clone() { var o = new LsOutput { T = T, A = A, P = P, R = R, B = B, C = C, D = D, Cmd = Cmd, Src = Src, Dst = Dst, Unsup = Unsup, Gap = Gap, NoBusFlow = NoBusFlow }; if (Args != null) { o.Args = new List<LsCallArg>(); foreach (var a in Args) o.Args.Add(a.Clone()); } if (Cond != null) { o.Cond = new List<LsStage>(); foreach (var s in Cond) o.Cond.Add(s.Clone()); } return o; }
}
// 一条可拖拽节点: 输入梯级(级号>0) 或 输出(级号=0)
internal sealed class LsNode {
 /// <summary>
 /// For stage nodes this is a clone of the whole stage, so changes made through it do not reach the
 /// rung.
 /// </summary>
 public LsStage Stage;
 public LsOutput Output;
 public int StageIndex;  // 节点级号(0=输出)
 /// <summary>
 /// Output nodes count 0 for Out, 1..Chain.Count for Chain, then continue through Parallel. Span
 /// nodes hold the span's list index here and in ParIndex.
 /// </summary>
 public int OutputIndex; // 输出节点坐标
 public bool IsParallel; // 输入节点是否平行
 public int ParIndex;    // 平行节点原索引
 public bool IsStage { get { return Stage != null; } }
}
// 节点串联: 一段跨梯级块的元件/指令节点, From..To(含) 为梯级索引(指向 Rung.Stages)
internal sealed class LsSpan {
 [JsonProperty("f")]          public int From; // 梯级块索引
 [JsonProperty("t")]          public int To;
 [JsonProperty("items")]      public List<LsItem> Items;
 public LsSpan() { }
 public static LsSpan Make(int from, int to, LsItem it) { return new LsSpan { From = from, To = to, Items = new List<LsItem> { it } }; }
 public LsSpan Clone() { var s = new LsSpan { From = From, To = To, Items = new List<LsItem>() }; if (Items != null) foreach (var i in Items) s.Items.Add(i.Clone()); return s; }
}
// 程序块 / 源文件子节
internal sealed class LsSection {
 [JsonProperty("lang", NullValueHandling = NullValueHandling.Ignore)]  public string Lang;   // lad 等; 平面子节点不带 lang
 [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]  public string Name;
 [JsonProperty("rungs", NullValueHandling = NullValueHandling.Ignore)] public List<LsRung> Rungs;
 [JsonProperty("scl", NullValueHandling = NullValueHandling.Ignore)]    public string SclSource;   // scl 源码
 /// <summary>
 /// Written only when true, through ShouldSerializeKeepRungs.
 /// </summary>
 [JsonProperty("keep", NullValueHandling = NullValueHandling.Ignore)]   public bool KeepRungs;
 [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)]   public string Note;
 public bool ShouldSerializeKeepRungs() { return KeepRungs; }
 /// <summary>
 /// Note is serialized only for SCL sections, whatever its value.
 /// </summary>
 public bool ShouldSerializeNote() { return SclSource != null; }
 public bool IsScl { get { return SclSource != null; } }
 /// <summary>
 /// Removes null entries from the list in place; a null list is ignored.
 /// </summary>
 public static void Flatten(List<LsSection> list) { if (list != null) list.RemoveAll(s => s == null); }
 /// <summary>
 /// The setter creates the list only for a non-null value when there are no rungs yet. Otherwise it
 /// overwrites Rungs[0], even with null. Assigning null to an empty section changes nothing.
 /// </summary>
 [JsonIgnore] public LsRung Rung { get { return Rungs != null && Rungs.Count > 0 ? Rungs[0] : null; } set { if (value != null && (Rungs == null || Rungs.Count == 0)) Rungs = new List<LsRung> { value }; else if (Rungs != null && Rungs.Count > 0) Rungs[0] = value; } }
 public static LsSection Lad(LsRung rung) { return new LsSection { Lang = "lad", Name = "Default", Rungs = new List<LsRung> { rung } }; }
 public static LsSection Make(string lang, string name) { return new LsSection { Lang = lang, Name = name }; }
 /// <summary>
 /// Rungs are deep-copied through LsRung.Clone.
 /// </summary>
 public LsSection Clone() { var l = new LsSection { Lang = Lang, Name = Name, SclSource = SclSource, Note = Note, KeepRungs = KeepRungs }; if (Rungs != null) { l.Rungs = new List<LsRung>(); foreach (var r in Rungs) l.Rungs.Add(r.Clone()); } return l; }
}
internal sealed class LsRung {
 [JsonProperty("stages")]    public List<LsStage> Stages; // 串联: 在上为新级, 在下为并入左侧并联组
 [JsonProperty("spans")]     public List<LsSpan> Spans;   // 节点串联: 跨梯级块的元件/指令节点
 /// <summary>
 /// Outputs after the main one, in node order. Chain must be non-null for Outputs, Clone,
 /// RemoveNode and for Nodes when Parallel is non-empty.
 /// </summary>
 [JsonProperty("chain")]     public List<LsOutput> Chain;
 [JsonProperty("par", NullValueHandling = NullValueHandling.Ignore)] public List<LsOutput> Parallel; // 并联分支
 [JsonProperty("out")]       public LsOutput Out;
 public bool ShouldSerializeParallel() { return Parallel != null && Parallel.Count > 0; }
 public int ParallelCount { get { return Parallel == null ? 0 : Parallel.Count; } }
 public LsRung() { }
 /// <summary>
 /// Starts with an empty Chain and with null Spans and Parallel.
 /// </summary>
 public static LsRung Make(LsOutput o, params LsStage[] stages) { var r = new LsRung { Out = o, Stages = new List<LsStage>(), Chain = new List<LsOutput>() }; foreach (var s in stages) r.Stages.Add(s); return r; }
 /// <summary>
 /// Needs non-null Out, Stages and Chain. An empty Parallel list comes back as null in the copy.
 /// </summary>
 public LsRung Clone() { var r = new LsRung { Out = Out.Clone(), Stages = new List<LsStage>(), Chain = new List<LsOutput>(), Parallel = ShouldSerializeParallel() ? new List<LsOutput>() : null }; foreach (var s in Stages) r.Stages.Add(s.Clone()); foreach (var c in Chain) r.Chain.Add(c.Clone()); if (ShouldSerializeParallel()) foreach (var p in Parallel) r.Parallel.Add(p.Clone()); if (Spans != null) { r.Spans = new List<LsSpan>(); foreach (var s in Spans) r.Spans.Add(s.Clone()); } return r; }
 public void EnsureGaps() {
    // GapOf reads Out.A for every output, so Out must be set before any gap is computed.
    if (Out != null) Out.Gap = GapOf(Out);
    if (Chain != null) foreach (var o in Chain) o.Gap = GapOf(o);
    if (ShouldSerializeParallel()) foreach (var o in Parallel) o.Gap = GapOf(o);
 }
 /// <summary>
 /// The gap counts earlier Chain or Parallel outputs that share o's address, capped at n-2 (the
 /// number of extra outputs). An output with the main output's address gets up to 2. E.g. Out at
 /// Q0.0 and Chain [X, Y], both at M0.1: n=4, X gets 0 and Y gets min(2,1)=1. Out itself ends with
 /// 0.
 /// </summary>
 private int GapOf(LsOutput o) { int n = MaxBranches(); if (n <= 0) return 0; if (o.A == Out.A && !Object.ReferenceEquals(o, Out)) return Math.Min(n - 2, 2); int k = 0; foreach (var c in Chain) if (object.ReferenceEquals(c, o)) return Math.Min(n - 2, Math.Max(0, k)); else if (c.A == o.A) k++; if (ShouldSerializeParallel()) { foreach (var c in Parallel) if (object.ReferenceEquals(c, o)) return Math.Min(n - 2, Math.Max(0, k)); else if (c.A == o.A) k++; } return 0; }
 // ---- 节点遍历: 串联 + 梯级 + 主输出 + Chain + Parallel ----
 public List<LsNode> Nodes() {
   List<LsNode> list = new List<LsNode>();
   // Span nodes come first, with null Stage and Output. RemoveNode treats one as a stage node and
   // removes the whole stage at the span's From.
   if (Spans != null) for (int k = 0; k < Spans.Count; k++) list.Add(new LsNode { Stage=null, Output=null, StageIndex=Spans[k].From+1, OutputIndex=k, IsParallel=false, ParIndex=k });
   // One node is added per item, so a parallel stage with three items yields three nodes that
   // differ only in ParIndex.
   for (int i = 0; i < Stages.Count; i++) for (int p = 0; p < Stages[i].Items.Count; p++) list.Add(new LsNode { Stage=Stages[i].Clone(), Output=null, StageIndex=i+1, OutputIndex=p, IsParallel=Stages[i].IsParallel, ParIndex=p });
   list.Add(new LsNode { Output = Out, StageIndex = 0, OutputIndex = 0 });
   if (Chain != null) for (int i = 0; i < Chain.Count; i++) list.Add(new LsNode { Output = Chain[i], StageIndex = 0, OutputIndex = i + 1 });
   // Parallel output indexes continue after Chain. E.g. Chain 2 gives Parallel[0] index 3.
   if (ShouldSerializeParallel()) for (int i = 0; i < Parallel.Count; i++) list.Add(new LsNode { Output = Parallel[i], StageIndex = 0, OutputIndex = Chain.Count + 1 + i, IsParallel = true, ParIndex = i });
   return list;
 }
 /// <summary>
 /// Same order as Nodes' output part: Out, Chain, then Parallel.
 /// </summary>
 public List<LsOutput> Outputs() { var l = new List<LsOutput>(); l.Add(Out); l.AddRange(Chain); if (ShouldSerializeParallel()) l.AddRange(Parallel); return l; }
 public int OutputCount { get { return 1 + (Chain == null ? 0 : Chain.Count) + (ShouldSerializeParallel() ? Parallel.Count : 0); } }
 /// <summary>
 /// Uses the numbering Out=0, Chain 1..C, Parallel C+1.. and returns null past the end.
 /// </summary>
 public LsOutput OutputAt(int idx) { if (idx == 0) return Out; int i = 1; if (Chain != null && idx < i + Chain.Count) return Chain[idx - i]; i += Chain == null ? 0 : Chain.Count; if (ShouldSerializeParallel() && idx < i + Parallel.Count) return Parallel[idx - i]; return null; }
 /// <summary>
 /// Matches by reference because LsOutput keeps the default Equals. Returns -1 when o is not on
 /// this rung.
 /// </summary>
 public int IndexOfOutput(LsOutput o) { if (object.ReferenceEquals(o, Out)) return 0; int i = 1; if (Chain != null && Chain.Contains(o)) return i + Chain.IndexOf(o); i += Chain == null ? 0 : Chain.Count; if (ShouldSerializeParallel() && Parallel.Contains(o)) return i + Parallel.IndexOf(o); return -1; }
 public int NodeIndexOfOutput(LsOutput o) { var l = Nodes(); for (int i = 0; i < l.Count; i++) if (object.ReferenceEquals(l[i].Output, o)) return i; return -1; }
 /// <summary>
 /// Returns the first matching node, and span nodes come first, so a span starting at stage s wins
 /// over that stage's items. s=-1 matches the first Chain output, since outputs have StageIndex 0.
 /// With no match the last node's index comes back.
 /// </summary>
 public int NodeIndexOfStage(int s) { var l = Nodes(); for (int i = 0; i < l.Count; i++) if (!object.ReferenceEquals(l[i].Output, Out) && l[i].StageIndex == s + 1) return i; return l.Count - 1; }
 public void InsertAfterNode(int nodeIdx, LsOutput add) {
    var l = Nodes();
    // An out-of-range node index appends add after every existing output.
    if (nodeIdx < 0 || nodeIdx >= l.Count) { InsertAt(OutputCount, add); return; }
    // For an output node, add goes right after it in output order. For a stage or span node,
    // InsertAt(0) makes add the new main output.
    if (l[nodeIdx].Output != null) InsertAt(IndexOfOutput(l[nodeIdx].Output) + 1, add); else InsertAt(0, add);
 }
 /// <summary>
 /// When before is null or missing, InsertAt(Chain.Count) puts add before the last Chain entry.
 /// E.g. Chain 2 gives Chain.Insert(1, add). With an empty Chain it makes add the main output.
 /// </summary>
 public void InsertBefore(LsOutput before, LsOutput add) { if (before != null) { int i = IndexOfOutput(before); if (i >= 0) { InsertAt(i, add); return; } } InsertAt(Chain == null ? 0 : Chain.Count, add); }
 public void InsertAt(int idx, LsOutput add) {
   if (Chain == null) Chain = new List<LsOutput>();
   // Index 0 or below makes add the new main output: the old Out moves to Chain[0] as "free" and
   // add becomes "relay". From 1 to Chain.Count, add goes into Chain at idx-1. Past that it goes
   // into Parallel, except idx == Chain.Count+1 with an empty Parallel, which appends add to
   // Chain. E.g. Chain 2 and Parallel 0: idx 3 appends to Chain. With Parallel 1, idx 3 inserts at
   // Parallel[0].
   if (idx <= 0) { Out.R = "free"; Chain.Insert(0, Out); Out = add; Out.R = "relay"; } else if (idx <= Chain.Count) { Chain.Insert(idx - 1, add); } else { if (Parallel == null) Parallel = new List<LsOutput>(); if (idx > Chain.Count + 1 || idx <= Chain.Count + Parallel.Count) { Parallel.Insert(idx - 1 - Chain.Count, add); } else { Chain.Add(add); } } }
 /// <summary>
 /// Removing the main output promotes Chain[0] to Out as "relay". When Chain is empty the main
 /// output stays and false comes back. Parallel nodes are removed by ParIndex. A contact of a
 /// stage with several items removes only that item; a whole stage goes through RemoveStage.
 /// Chain must be non-null.
 /// </summary>
 public bool RemoveNode(int nodeIdx) { var l = Nodes(); if (nodeIdx < 0 || nodeIdx >= l.Count) return false; var j = l[nodeIdx]; if (j.Output != null) { if (object.ReferenceEquals(j.Output, Out) && Chain.Count > 0) { Chain[0].R = "relay"; Out = Chain[0]; Chain.RemoveAt(0); return true; } if (ShouldSerializeParallel()) { if (j.IsParallel) { Parallel.RemoveAt(j.ParIndex); return true; } if (Parallel.Count == Chain.Count && Chain.Remove(j.Output)) return true; } if (Chain.Remove(j.Output)) return true; } else { int ii=j.StageIndex-1; if (j.IsStage && Stages[ii].Items.Count > 1) { Stages[ii].Items.RemoveAt(j.ParIndex); return true; } RemoveStage(ii); return true; } return false; }
 public void AddStage(LsStage st) { Stages.Add(st); }
 /// <summary>
 /// An out-of-range idx does nothing. A span over the stage shrinks (one left with no stage
 /// goes) and the spans after it move left.
 /// </summary>
 public void RemoveStage(int idx) { if (idx >= 0 && idx < Stages.Count) { Stages.RemoveAt(idx); if (Spans != null) { foreach (var sp in Spans) { if (sp.From > idx) sp.From--; if (sp.To >= idx) sp.To--; } Spans.RemoveAll(sp => sp.To < sp.From); if (Spans.Count == 0) Spans = null; } } }
 /// <summary>
 /// At least 2 (the main output plus one), plus one per Chain and Parallel output. GapOf caps gaps
 /// at this minus 2.
 /// </summary>
 public int MaxBranches() { int n = 2; if (Chain != null) n += Chain.Count; if (ShouldSerializeParallel()) n += Parallel.Count; return n; }
}
// 局部变量行: 标识符 + S7 类型
internal sealed class LsLocalVar { // kind ∈ VAR_INPUT | VAR_OUTPUT | VAR_IN_OUT | VAR_TEMP | CONSTANT
 [JsonProperty("n")] public string Name;
 [JsonProperty("t")] public string Type;
 [JsonProperty("k")] public string Kind;
 [JsonProperty("cmt", NullValueHandling = NullValueHandling.Ignore)] public string Comment;
 [JsonProperty("lo", NullValueHandling = NullValueHandling.Ignore)] public int LOffset; // 局部地址偏移
 /// <summary>
 /// NormalizeKind returns entries from this array, so kinds are stored in this upper-case spelling.
 /// </summary>
 public static readonly string[] Kinds = new string[] { "VAR_INPUT", "VAR_OUTPUT", "VAR_IN_OUT", "VAR_TEMP", "CONSTANT" };
 public LsLocalVar() { }
 public LsLocalVar(string n, string t, string k) { Name = n; Type = t; Kind = k; }
 /// <summary>
 /// Matches without regard to case, e.g. "var_temp" gives "VAR_TEMP". Null, empty or unknown kinds
 /// fall back to "VAR_INPUT".
 /// </summary>
 public static string NormalizeKind(string k) { if (String.IsNullOrEmpty(k)) return "VAR_INPUT"; foreach (var x in Kinds) if (String.Equals(x, k, StringComparison.OrdinalIgnoreCase)) return x; return "VAR_INPUT"; }
 /// <summary>
 /// Flat copy; all fields are strings or an int.
 /// </summary>
 public LsLocalVar Clone() { return new LsLocalVar { Name = Name, Type = Type, Kind = Kind, Comment = Comment, LOffset = LOffset }; }
}
}
