/*
 * Mutable record that the import fills field by field; Ok and Short are computed from its counters.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// Import summary payload.
    /// </summary>
    internal sealed class TiaImportSummary
    {
        /// <summary>
        /// True when something was imported and no part was unsupported and nothing gave a warning.
        /// </summary>
        public bool Ok => TagCount + DbCount + BlockCount + SclBlockCount > 0 && UnsupCount == 0 && WarnCount == 0;

        public string Short => TagCount + DbCount + BlockCount + SclBlockCount == 0 ? "未导入任何内容。"
            : "变量 " + TagCount + "，数据块 " + DbCount + "（成员 " + DbMemberCount + "），梯形图块 " + BlockCount + "（梯级 " + RungCount
            + "，元件 " + PartCount + "，调用 " + CallCount + "），SCL 块 " + SclBlockCount + "；不支持的元件 " + UnsupCount
            + "，跳过的网络 " + IgnoredNetCount + "，警告 " + WarnCount + "。";
        public string SourcePath;
        public string ProjectName;
        public int TagCount, DbCount, DbMemberCount, BlockCount, RungCount, PartCount, CallCount, UnsupCount, IgnoredNetCount, SclBlockCount, WarnCount;
        /// <summary>
        /// These lists are readonly only as references, so callers still add entries to them.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        public readonly List<KeyValuePair<string, string>> Tags = new List<KeyValuePair<string, string>>();
        public readonly List<KeyValuePair<string, string>> TagTypes = new List<KeyValuePair<string, string>>();
    }
}
