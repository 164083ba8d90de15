/*
 * Holds one logic block's interface variables and program content, keeping that content in an
 * ordered Sections list whether it came from the sections field or the flat legacy rungs and scl
 * fields. NormalizeSections moves the flat fields into Sections and clears them, so it should run
 * after loading; Clone relies on it for both the source and the copy. Rungs and SclSource read and
 * write the first section that is not IsScl and the first that is. Make builds a new block with
 * one ladder section holding a single empty rung.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    /// <summary>编程逻辑块（OB/FB/FC），含其接口局部变量表与梯形图/结构化文本（SCL）程序。</summary>
    internal sealed class LsBlock
    {
        /// <summary>可创建的逻辑块类型（Siemens 命名：OB 组织块 / FB 功能块 / FC 功能）。</summary>
        public static readonly string[] Types = { "OB", "FB", "FC", "SDB" };
        [JsonProperty("name")]    public string Name;
        [JsonProperty("type")]    public string Type;          // "OB" | "FB" | "FC" | "SDB"
        [JsonProperty("vars")]    public List<LsLocalVar> LocalVars; // 接口局部变量（TIA FB/FC「接口」区）
        [JsonProperty("num")]     public int Number;           // 编程语言用的编号（如 OB1 / FB1 / FC1）
        [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)] public string Kind; // 程序/区域语言集标记：scl（含变量声明区与格式化 SCL，仅TIA界面）
        [JsonProperty("sections", NullValueHandling = NullValueHandling.Ignore)] public List<LsSection> Sections;
        // ---- 向后兼容的旧内容字段（仅旧版工程文件可能出现；读入后即迁入 Sections）----
        [JsonProperty("rungs")] List<LsRung> _jsonRungs;
        /// <summary>
        /// Legacy fields exist only between deserialization and NormalizeSections, which turns them
        /// into sections and then sets both to null.
        /// </summary>
        [JsonProperty("scl", NullValueHandling = NullValueHandling.Ignore)] string _jsonScl;
        [JsonProperty("impl", NullValueHandling = NullValueHandling.Ignore)] public string Impl;
        [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)] public string Note;

        // 兼容视图：Rungs / SclSource 为首个梯形图区段的行表 / 首个附属代码区段的文本；setter 写回同一处。
        [JsonIgnore] public List<LsRung> Rungs { get { var s = FirstLad(); return s == null ? null : s.Rungs; } set { var s = FirstLad(); if (s != null) s.Rungs = value; } }
        /// <summary>
        /// Reading never creates a section and returns null when no IsScl section exists; assigning
        /// calls FirstScl(true), so any assignment on a block without one first appends a new empty
        /// section.
        /// </summary>
        [JsonIgnore] public string SclSource { get { var s = FirstScl(false); return s == null ? null : s.SclSource; } set { var s = FirstScl(true); if (s != null) s.SclSource = value; } }

        /// <summary>是否含任何"归 TIA 界面呈现"的内容：标记 kind="scl"，或含附属代码区段。</summary>
        public bool IsScl { get { return Kind == "scl" || SclSource != null || HasSclSection; } }

        /// <summary>当且仅当至少一个区段属于"附属代码类白名单"时为真。</summary>
        public bool HasSclSection { get { return (Sections != null && Sections.Find(s => { return s.IsScl; }) != null) || !string.IsNullOrEmpty(Impl); } }

        /// <summary>
        /// Number is written only when positive, so a block numbered 0 omits num and reads back as
        /// 0.
        /// </summary>
        public bool ShouldSerializeNumber() { return Number > 0; }

        /// <summary>首个设备强制（LAD/SCL）区段——Sections 按序自然挑选。</summary>
        public LsSection FirstLad() { return Sections == null ? null : Sections.Find(s => { return !s.IsScl; }); }
        /// <summary>首个附属代码（text/block）区段；create 时没有就新建一个挂到末尾。</summary>
        public LsSection FirstScl(bool create) {
            // Find returns the first match in list order, so section order decides which section
            // the compatibility views touch.
            var s = Sections == null ? null : Sections.Find(x => { return x.IsScl; });
            // The new section is appended at the end, so existing sections keep their positions
            // and FirstLad is unaffected.
            if (s == null && create) { if (Sections == null) Sections = new List<LsSection>(); s = new LsSection { Name = "程序区", SclSource = "" }; Sections.Add(s); }
            return s;
        }
        /// <summary>本块全部梯形图区段里的行。</summary>
        public IEnumerable<LsRung> AllRungs() { if (Sections != null) foreach (var s in Sections) if (!s.IsScl && s.Rungs != null) foreach (var r in s.Rungs) yield return r; }

        /// <summary>把旧版工程文件的平铺内容（rungs / scl）迁入 Sections。</summary>
        internal void NormalizeSections()
        {
            if (Sections == null)
                Sections = new List<LsSection>();
            // Legacy rungs go in at index 0 so they become FirstLad; if a ladder section already
            // exists they are dropped by the clearing below.
            if (_jsonRungs != null && FirstLad() == null)
                Sections.Insert(0, new LsSection { Lang = "lad", Name = "程序区", Rungs = _jsonRungs });
            if (_jsonScl != null && FirstScl(false) == null)
                Sections.Add(new LsSection { Name = "程序区", SclSource = _jsonScl });
            // Clearing prevents a later call, such as Clone's second pass, from adding the same
            // legacy content again.
            _jsonRungs = null; _jsonScl = null;
        }
        /// <summary>反序列化后是否带有旧版内容字段（供 NormalizeSections 合并）。</summary>
        internal bool HasLegacyContent() { return _jsonRungs != null || _jsonScl != null || !string.IsNullOrEmpty(Impl); }

        /// <summary>类型首字母大写规范化（ob/fb/fc → OB/FB/FC）。定义 -> 类型 下拉框用。</summary>
        public static string NormalizeType(string t)
        {
            // Example: " fc " becomes "FC"; "DB", null or empty fall back to "OB".
            if (string.IsNullOrEmpty(t)) return "OB";
            t = t.Trim().ToUpperInvariant();
            return (t == "OB" || t == "FB" || t == "FC" || t == "SDB") ? t : "OB";
        }

        /// <summary>标签前缀按逻辑块类型。</summary>
        public string LabelTag(int index)
        {
            // Example: OB with Number 1 and index 0 gives "OB1_R1"; FB2 with index 2 gives
            // "FB2_S3". Type is compared exactly, so a lowercase "ob" takes the second form.
            if (Type == "OB") return "OB" + Number + "_R" + (index + 1);
            return Type + Number + "_S" + (index + 1);
        }
        /// <summary>规范化接口局部变量表：补缺省字段（Kind 默认 VAR_INPUT）。</summary>
        public void NormalizeVars()
        {
            if (LocalVars == null) LocalVars = new List<LsLocalVar>();
            for (int i = 0; i < LocalVars.Count; i++)
            {
                var v = LocalVars[i];
                // Case is ignored; null or any unknown value becomes "VAR_INPUT".
                v.Kind = LsLocalVar.NormalizeKind(v.Kind);
            }
        }
        /// <summary>按名查接口变量（大小写不敏感）。</summary>
        public LsLocalVar FindVar(string name)
        {
            if (LocalVars == null || string.IsNullOrEmpty(name)) return null;
            foreach (var v in LocalVars) if (string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)) return v;
            return null;
        }
        public LsBlock Clone()
        {
            // Normalizing first puts legacy content into Sections before the JSON round trip,
            // which produces a copy whose lists are separate objects from the original's.
            NormalizeSections();
            var s = JsonConvert.SerializeObject(this);
            var b = JsonConvert.DeserializeObject<LsBlock>(s);
            b.NormalizeSections();
            return b;
        }
        /// <summary>新建一个空逻辑块（给定名/类型）；首行为空梯级。</summary>
        public static LsBlock Make(string name, string type)
        {
            // Kind is set to "rungs", not "scl", and Number 0 means num is left out when saved.
            return new LsBlock
            {
                Name   = string.IsNullOrEmpty(name) ? "OB1" : name.Trim(),
                Type   = NormalizeType(type),
                Kind   = "rungs",
                Sections = new List<LsSection> { new LsSection { Lang = "lad", Name = "程序区", Rungs = new List<LsRung> { LsRung.Make(LsOutput.Make("coil", "", 0)) } } },
                Number = 0,
            };
        }
    }
}
