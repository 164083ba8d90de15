/*
 * Plain record of one import: a source path, a project name, integer counters, messages and
 * name-value pairs, all filled in by callers.
 */
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    // 仿真器导入汇总
    internal sealed class TiaImportSummary
    {
        public string SourcePath;
        public string ProjectName;
        public int TagCount;
        public int DbCount;
        public int DbMemberCount;
        public int BlockCount;
        public int RungCount;
        public int PartCount;
        public int CallCount;
        public int UnsupCount;
        public int IgnoredNetCount;
        public int SclBlockCount;
        /// <summary>
        /// The field is readonly, so callers add to this list but cannot replace it.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Pairs keep insertion order and allow duplicate keys, unlike a dictionary.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Tags = new List<KeyValuePair<string, string>>();

        public int WarnCount;
        public bool Ok { get { return true; } }
        public string Short { get { return null; } }
    }
}
