/*
 * Builds and filters autocomplete suggestions for SCL source text. Build merges fixed keywords,
 * type names and standard functions with caller-supplied variables and with names declared as name
 * : TYPE anywhere in the source. It keeps only the first entry for each display name ignoring
 * case, then sorts the pool by kind and name. Query picks at most max entries of that pool for a
 * typed word, such as the one CurrentWord extracts before the caret. IsInCommentOrString tells
 * whether a position lies inside a comment or string literal. The static tables are only read.
 */
using System;
using System.Collections.Generic;

// SCL 代码自动补全。

namespace zenrelin.S7Simulator
{
    internal static class SclCompletion
    {
        // 关键词及其一句话说明
        private static readonly Dictionary<string, string> KeywordDesc =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "IF", "条件分支" }, { "THEN", "分支体起始" }, { "ELSIF", "的否则如果分支" }, { "ELSE", "的否则分支" },
            { "END_IF", "结束 IF" }, { "CASE", "多分支选择" }, { "OF", "CASE 分支起始" }, { "END_CASE", "结束 CASE" },
            { "FOR", "计数循环" }, { "TO", "循环终值" }, { "BY", "循环步长" }, { "DO", "循环体起始" },
            { "END_FOR", "结束 FOR" }, { "WHILE", "条件循环" }, { "END_WHILE", "结束 WHILE" }, { "REPEAT", "直到循环" }
        };

        // 标准函数及其一句话说明
        private static readonly Dictionary<string, string> FunctionDesc =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SQRT", "平方根" }, { "ABS", "绝对值" }, { "SIN", "正弦(弧度)" }, { "COS", "余弦(弧度)" },
            { "TAN", "正切(弧度)" }, { "LN", "自然对数" }, { "LOG", "常用对数(底10)" }, { "EXP", "自然指数" },
            { "MIN", "最小值(不定个数)" }, { "MAX", "最大值(不定个数)" }, { "LIMIT", "限幅(MN,X,MX)" }
        };

        // 数据类型名
        private static readonly string[] TypeNames = { "BOOL", "INT", "DINT", "REAL", "WORD", "STRING" };

        // ===== 构建补全池 =====
        public static List<SclCompletionItem> Build(List<LogicVar> externalVars, string source)
        {
            // The pool is built as keywords, then types, then built-in functions, then external
            // variables, then the names the source declares. Because the sort below runs
            // afterwards, this order only decides which entry wins a name clash.
            var pool = new List<SclCompletionItem>();
            // Display names are compared ignoring case. A variable named If or sqrt is dropped
            // because the keyword or function came first. A declared source name that matches an
            // external variable keeps the external entry with its type and comment.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. 关键字
            foreach (var kv in KeywordDesc)
                AddItem(pool, seen, new SclCompletionItem
                {
                    Display = kv.Key, Insert = kv.Key, Kind = SclCompletionKind.Keyword, Detail = kv.Value
                });

            // 2. 基本类型
            foreach (var t in TypeNames)
                AddItem(pool, seen, new SclCompletionItem
                {
                    Display = t, Insert = t, Kind = SclCompletionKind.Type, Detail = "数据类型"
                });

            // 3. 内置函数
            foreach (var kv in FunctionDesc)
                AddItem(pool, seen, new SclCompletionItem
                {
                    Display = kv.Key, Insert = kv.Key, Kind = SclCompletionKind.Function, Detail = kv.Value
                });

            // 4. 外部变量（同名已存在时不重复加入）
            if (externalVars != null)
            {
                foreach (var v in externalVars)
                {
                    // The name is both shown and inserted; the detail joins type and comment, so
                    // INT and speed give INT // speed.
                    var item = new SclCompletionItem
                    {
                        Display    = v.Name,
                        Insert     = v.Name,
                        Kind       = SclCompletionKind.Variable,
                        Detail     = v.TypeName + (string.IsNullOrEmpty(v.Comment) ? "" : " // " + v.Comment)
                    };
                    AddItem(pool, seen, item);
                }
            }

            // 5. 源码里声明的名称（name : TYPE）
            if (source != null)
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(source, @"(\w+)\s*:\s*(\w+)"))
                    if (IsAsciiIdent(m.Groups[1].Value) && IsTypeName(m.Groups[2].Value))
                        AddItem(pool, seen, new SclCompletionItem
                        {
                            Display = m.Groups[1].Value, Insert = m.Groups[1].Value, Kind = SclCompletionKind.Local, Detail = m.Groups[2].Value.ToUpperInvariant()
                        });

            // 排序：按类型，同类型按字母
            pool.Sort(Compare);
            // Sorting happens after all additions, so Query sees the pool in kind order.
            return pool;
        }

        // 查询：前缀匹配优先，其次包含匹配
        public static List<SclCompletionItem> Query(List<SclCompletionItem> pool,
                                                    string word, int max)
        {
            // A null or empty word is a prefix of every name, so the first max entries of the pool
            // are returned and substring matching is skipped.
            if (word == null) word = "";
            var prefixList = new List<SclCompletionItem>();
            var containsList = new List<SclCompletionItem>();
            int maxContains = max * 2;

            // The scan stops as soon as max prefix hits are found. Substring hits are kept up to
            // twice max on the way, so with max = 10 at most 20 of them.
            foreach (var it in pool)
            {
                if (Matches(it, word, true))
                {
                    prefixList.Add(it);
                    if (prefixList.Count >= max)
                        break;
                }
                else if (word.Length > 0 && containsList.Count < maxContains && Matches(it, word, false))
                {
                    containsList.Add(it);
                }
            }

            // Substring hits fill any free slots in pool order.
            while (prefixList.Count < max && containsList.Count > 0)
            {
                prefixList.Add(containsList[0]);
                containsList.RemoveAt(0);
            }

            // The first prefix hit is added before the count check, so the list exceeds max only
            // when max is zero or less; with max = 0 it is trimmed to empty.
            return prefixList.Count > max
                ? prefixList.GetRange(0, max)
                : prefixList;
        }

        // 取光标前的当前单词
        public static string CurrentWord(string text, int caret, out int start)
        {
            // Walks back from the caret over ASCII letters, digits and underscores. For x := spe
            // with the caret at 8, start becomes 5 and spe is returned. caret must lie between 0
            // and text.Length, and 0 gives an empty word.
            start = caret;
            int i = caret - 1;
            while (i >= 0)
            {
                char c = text[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9') || c == '_')
                {
                    start = i--; continue;
                }
                break;
            }
            return text.Substring(start, caret - start);
        }

        // 判断光标是否在注释或字符串字面量内
        public static bool IsInCommentOrString(string text, int pos)
        {
            try
            {
                bool inStr   = false;
                char quote   = '\0';
                bool inLine  = false;   // //
                bool inBlock = false;   // (* *)

                // The whole text before pos is rescanned on each call. The character at pos itself
                // is not counted, so a caret right after a closing quote is outside the string.
                for (int i = 0; i < pos && i < text.Length; i++)
                {
                    char c = text[i];

                    if (inLine)
                    {
                        if (c == '\n') inLine = false;
                        continue;
                    }
                    if (inBlock)
                    {
                        // A block comment ends at a ) whose preceding character is *.
                        if (c == ')' && i > 0 && text[i - 1] == '*') inBlock = false;
                        continue;
                    }
                    if (inStr)
                    {
                        // A string closes only on the quote that opened it, so a double quote
                        // inside single quotes does not end it, and no escape sequences are
                        // recognized.
                        if (c == quote) inStr = false;
                        continue;
                    }

                    if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                    {
                        inLine = true; i++; continue;
                    }
                    if (c == '(' && i + 1 < text.Length && text[i + 1] == '*')
                    {
                        inBlock = true; i++; continue;
                    }
                    if (c == '\'' || c == '"')
                    {
                        inStr = true; quote = c; continue;
                    }
                }
                return inStr || inLine || inBlock;
            }
            catch
            {
                // 任何解析失败都不阻断补全——退化为不做过滤
                return false;
            }
        }

        // ===== 私有 =====
        private static void AddItem(List<SclCompletionItem> pool,
                                    HashSet<string> seen,
                                    SclCompletionItem item)
        {
            // The first item for a display name wins; later ones with the same text in any case
            // are dropped.
            if (seen.Contains(item.Display)) return;
            seen.Add(item.Display);
            pool.Add(item);
        }

        /// <summary>
        /// Lets Build accept a declaration only when its type is listed, matched ignoring case:
        /// speed : int is added with detail INT, while t : TIME is ignored.
        /// </summary>
        private static bool IsTypeName(string s)
        {
            for (int i = 0; i < TypeNames.Length; i++)
                if (string.Equals(TypeNames[i], s, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// The regex \w also matches non-ASCII letters and digits. This check keeps only names made
        /// of ASCII letters, digits and underscores that do not start with a digit, so 1a is
        /// rejected.
        /// </summary>
        private static bool IsAsciiIdent(string name)
        {
            if (string.IsNullOrEmpty(name) || (name[0] >= '0' && name[0] <= '9'))
                return false;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                          (c >= '0' && c <= '9') || c == '_';
                if (!ok) return false;
            }
            return true;
        }

        private static bool Matches(SclCompletionItem item, string word, bool prefixOnly)
        {
            // Both checks ignore case, so sq matches SQRT as a prefix and rt matches it as a
            // substring.
            if (prefixOnly)
                return item.Display.StartsWith(word, StringComparison.OrdinalIgnoreCase);
            return item.Display.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Ordering follows the numeric value of SclCompletionKind, not the order items were added. Ties
        /// are sorted by text, ignoring case.
        /// </summary>
        private static int Compare(SclCompletionItem a, SclCompletionItem b)
        {
            int ra = (int) a.Kind, rb = (int) b.Kind;
            if (ra != rb) return ra.CompareTo(rb);
            return string.Compare(a.Display, b.Display, StringComparison.OrdinalIgnoreCase);
        }
    }
}
