/*
 * Holds the version history as a static array of entries, each with a version, date, title and
 * list of typed change items, and derives the current version text and a build stamp from that
 * array. CurrentVersion, CurrentVersionText and IsCurrent all treat the first entry as current, so
 * a new release must go at index 0. BuildStamp prefers assembly metadata and caches it for the
 * life of the process. When that metadata is absent, it falls back to splitting the current
 * version string.
 */
using System;
using System.Linq;
using System.Reflection;

namespace zenrelin.S7Simulator
{
    internal static class ChangeLog
    {
        /// <summary>
        /// The private constructor means items are created only through New, Fix and Opt, so Kind
        /// is always one of their three labels.
        /// </summary>
        internal sealed class Item
        {
            public readonly string Kind;   // 新增 / 修复 / 优化
            public readonly string Text;
            private Item(string kind, string text) { Kind = kind; Text = text; }
            public static Item New(string text) { return new Item("新增", text); }
            public static Item Fix(string text) { return new Item("修复", text); }
            public static Item Opt(string text) { return new Item("优化", text); }
        }

        internal sealed class Entry
        {
            public readonly string Version;
            public readonly string Date;
            public readonly string Title;
            public readonly ChangeLog.Item[] Items;
            /// <summary>
            /// params lets callers list items inline, and an explicitly passed null array becomes
            /// an empty one, so Items is never null for code that iterates it.
            /// </summary>
            public Entry(string version, string date, string title, params ChangeLog.Item[] items)
            {
                Version = version;
                Date = date;
                Title = title;
                Items = items ?? new ChangeLog.Item[0];
            }
        }

        /// <summary>
        /// Order matters here: every member below reads index 0 as the current release, so an empty
        /// array would make each of them throw IndexOutOfRangeException.
        /// </summary>
        public static readonly ChangeLog.Entry[] Entries = new ChangeLog.Entry[]
        {
            new ChangeLog.Entry("", "", "",
                new ChangeLog.Item[]
                {
                    Item.New(""),
                    Item.New(""),
                    Item.Fix(""),
                    Item.Fix(""),
                    Item.Opt(""),
                }),
            new ChangeLog.Entry("", "", "",
                new ChangeLog.Item[]
                {
                    Item.New(""),
                    Item.Opt(""),
                    Item.Opt(""),
                    Item.Fix(""),
                }),
            new ChangeLog.Entry("", "", "",
                new ChangeLog.Item[]
                {
                    Item.New(""),
                    Item.New(""),
                    Item.New(""),
                    Item.New(""),
                    Item.New(""),
                    Item.Fix(""),
                    Item.Fix(""),
                    Item.Fix(""),
                    Item.Fix(""),
                }),
            new ChangeLog.Entry("", "", "",
                new ChangeLog.Item[]
                {
                    Item.New(""),
                    Item.New(""),
                    Item.New(""),
                    Item.New(""),
                    Item.Opt(""),
                }),
            new ChangeLog.Entry("", "", "",
                new ChangeLog.Item[]
                {
                    Item.New(""),
                    Item.New(""),
                    Item.New(""),
                    Item.New(""),
                }),
            new ChangeLog.Entry("", "", "",
                new ChangeLog.Item[]
                {
                    Item.New(""),
                    Item.New(""),
                    Item.New(""),
                    Item.New(""),
                }),
            new ChangeLog.Entry("", "", "",
                new ChangeLog.Item[]
                {
                    Item.New(""),
                    Item.New(""),
                    Item.New(""),
                    Item.New(""),
                }),
        };

        public static string CurrentVersion
        {
            get { return ChangeLog.Entries[0].Version; }
        }

        public static string CurrentVersionText
        {
            // Joins the first entry's version and date with two spaces.
            get { return CurrentVersion + "  " + ChangeLog.Entries[0].Date; }
        }

        public static bool IsCurrent(ChangeLog.Entry e)
        {
            // Compares by version string only, so any entry that shares the first entry's version
            // also counts as current.
            return e.Version == ChangeLog.Entries[0].Version;
        }

        /// <summary>
        /// Null means not yet computed; only the metadata path below assigns it.
        /// </summary>
        private static string _buildStamp;

        /// <summary>
        /// 构建时间戳(取自程序集元数据)。
        /// </summary>
        public static string BuildStamp
        {
            get
            {
                if (_buildStamp != null) return _buildStamp;   // 进程生命周期缓存
                // Looks up an AssemblyMetadataAttribute on this assembly by key and returns the
                // first match's value, or the empty string when the key is missing or its value is
                // null.
                Func<string, string> getValue = key => typeof(ChangeLog).Assembly
                    .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                    .Cast<AssemblyMetadataAttribute>()
                    .Where(a => a.Key == key)
                    .Select(a => a.Value)
                    .FirstOrDefault() ?? "";
                string stamp = getValue("BuildStampGMT8");
                // When the stamp metadata is missing or empty, the version string is used instead,
                // and that result is not stored in _buildStamp, so it is recomputed on every read.
                if (string.IsNullOrEmpty(stamp))
                {
                    string version = CurrentVersion ?? "";   // 遗留回退
                    // A version of 8 to 14 characters is split after its eighth character, so a
                    // 12-character abcdefghijkl becomes abcdefgh ijkl. Shorter or longer versions
                    // are returned unchanged.
                    if (version.Length >= 8 && version.Length <= 14)
                        return version.Substring(0, 8) + " " + version.Substring(8);
                    return version;
                }
                // 轴(编译瞬间,十进制)+ 基2特征码
                string axis = getValue("BuildAxisDec");
                string marker = getValue("BuildMarkerBin");
                // Assigning and returning in one step caches the combined stamp. A missing axis or
                // marker key adds an empty string but keeps its separator in place.
                return _buildStamp = stamp + " 轴" + axis + " " + marker;
            }
        }
    }
}
