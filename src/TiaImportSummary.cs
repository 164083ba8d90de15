/*
 * Mutable record that callers fill field by field; it computes nothing from its counters or lists.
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
        /// Always true, even when WarnCount or Messages are non-empty.
        /// </summary>
        public bool Ok => true;

        public string Short => null;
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
