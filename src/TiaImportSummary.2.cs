/*
 * Collects import results in public fields that the importing code fills in directly; the three
 * lists are created with the object and are readonly, so they can only be appended to or cleared,
 * never replaced.
 */
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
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
        public int WarnCount;
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// A list of pairs rather than a dictionary, so duplicate names are kept and insertion
        /// order is preserved.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Tags = new List<KeyValuePair<string, string>>();
        public readonly List<KeyValuePair<string, string>> TagTypes = new List<KeyValuePair<string, string>>();
        public bool Ok { get { return true; } }
        public string Short
        {
            get
            {
                return null;
            }
        }
    }
}
