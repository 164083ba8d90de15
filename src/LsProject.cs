/*
 * Models an LS programming project that is stored as JSON: the attributes map fields to short
 * keys, and the ShouldSerialize methods keep empty data-block lists and non-positive OB numbers
 * out of the output. Rungs is a non-serialized shortcut onto the first section whose Lang is
 * "lad", so code that only knows rungs edits that section's list. MainLabel derives the main
 * block's display name from MainObName or MainObNumber. CreateBlank builds the default document
 * with one LAD section named OB1.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    /// <summary>LS 编程软件工程（内嵌项目，JSON 持久化）。</summary>
    internal sealed class LsProject
    {
        // ============================================================
        // 兼容迁移 v3 —— 多块工程
        // ------------------------------------------------------------
        // 兼容迁移 v4 —— 多网络（Section）工程
        [JsonProperty("name")]
        public string Name;
        [JsonProperty("sections", NullValueHandling = NullValueHandling.Ignore)]
        public List<LsSection> Sections;
        [JsonProperty("rungs")]
        private List<LsRung> _jsonRungs;
        [JsonProperty("blocks")]
        public List<LsBlock> Blocks;
        [JsonProperty("dbs", NullValueHandling = NullValueHandling.Ignore)]
        public List<LsDataBlock> DataBlocks;
        /// <summary>主块的接口局部变量（如导入的 OB1 的 Temp）。</summary>
        [JsonProperty("vars", NullValueHandling = NullValueHandling.Ignore)]
        public List<LsLocalVar> LocalVars;
        [JsonProperty("obname", NullValueHandling = NullValueHandling.Ignore)]
        public string MainObName;
        [JsonProperty("obnum")]
        public int MainObNumber;
        /// <summary>旧工程装载后置位：首跑按引脚前缀自动绑定块间引脚变量。</summary>
        [JsonIgnore]
        public bool NeedAutoBind;

        /// <summary>兼容静态编译/解释器：主块网络的快捷视图，不参与序列化。</summary>
        [JsonIgnore]
        public List<LsRung> Rungs
        {
            // With no LAD section the getter yields null and the setter silently discards the
            // assigned list.
            get { var b = FirstLad(); return b == null ? null : b.Rungs; }
            set { var b = FirstLad(); if (b != null) b.Rungs = value; }
        }

        /// <summary>首个梯形图块，无则 null。</summary>
        public LsSection FirstLad()
        {
            // Sections must be non-null here; Lang is matched ignoring case.
            for (var i = 0; i < Sections.Count; i++)
                if (string.Equals(Sections[i].Lang, "lad", StringComparison.OrdinalIgnoreCase))
                    return Sections[i];
            return null;
        }

        /// <summary>DB 列表：老工程无 dbs 字段反序列化成 null——绝不能改写工程文件。</summary>
        public bool ShouldSerializeDataBlocks() { return DataBlocks != null && DataBlocks.Count > 0; }
        /// <summary>
        /// MainObNumber is written only when positive, so the constructor's 0 never reaches the
        /// file.
        /// </summary>
        public bool ShouldSerializeMainObNumber() { return MainObNumber > 0; }

        public string MainLabel()
        {
            if (!string.IsNullOrEmpty(MainObName)) return MainObName;
            // A zero or negative number counts as 1: with no name, 0 or 1 gives "OB1" and 5 gives
            // "FC5".
            return (MainObNumber > 0 ? MainObNumber : 1) == 1 ? "OB1" : "FC" + MainObNumber;
        }

        public LsProject()
        {
            DataBlocks = new List<LsDataBlock>();
            MainObNumber = 0;
        }

        /// <summary>空白工程（默认文档），主块 OB1 含一个空网络。</summary>
        public static LsProject CreateBlank()
        {
            var p = new LsProject();
            p.Name = "工程1";
            p.Sections = new List<LsSection>();
            // The starter network is a single rung holding one coil whose operand is empty.
            var b = LsSection.Lad(LsRung.Make(LsOutput.Make("coil", "", 0)));
            b.Name = "OB1"; p.Sections.Add(b);
            // Number 1 makes ShouldSerializeMainObNumber true, so obnum is saved with the blank
            // project.
            p.MainObName = "OB1"; p.MainObNumber = 1;
            return p;
        }
    }
}
