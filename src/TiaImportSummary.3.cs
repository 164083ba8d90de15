/*
 * Holds the results of an import as public mutable fields: a source path, a project name, integer
 * counters, a message list and two lists of string pairs. Other code is expected to fill these
 * fields in; this class does no checking itself.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows.Forms;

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
        /// <summary>
        /// Readonly fixes only the list references, which start empty; callers still add to them.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        public readonly List<KeyValuePair<string, string>> Tags = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Kept apart from Tags, and nothing here keeps the two lists the same length or order.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> TagTypes = new List<KeyValuePair<string, string>>();

        public bool Ok
        {
            get { return true; }
        }

        public string Short
        {
            get { return null; }
        }
    }
}
