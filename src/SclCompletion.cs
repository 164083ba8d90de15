using System;
using System.Collections.Generic;

// SCL 代码自动补全。

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// Builds the completion pool, filters it by the word being typed, and finds the caret's word
    /// and whether it sits in a comment or string.
    /// </summary>
    internal static class SclCompletion
    {
        // 关键字 -> 中文释义
        private static readonly Dictionary<string, string> KeywordDesc = new
            Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"IF"      , "IF 条件表达式  THEN ... END_IF;"},
            {"THEN"    , "分支条件成立时执行"},
            {"ELSIF"   , "附加分支条件"},
            {"ELSE"    , "分支条件不成立时执行"},
            {"END_IF"  , "IF 语句结束"},
            {"CASE"    , "CASE 变量 OF 值: ... ELSE ...; END_CASE;"},
            {"OF"      , "CASE ... OF"},
            {"FOR"     , "FOR i := 起始 TO 结束 BY 步长 DO ... END_FOR;"},
            {"TO"      , "FOR ... TO 终值/TO 范围边界"},
            {"BY"      , "FOR ... BY 步长"},
            {"DO"      , "FOR/WHILE 循环体起始"},
            {"END_FOR" , "FOR 循环结束"},
            {"WHILE"   , "WHILE 条件 DO ... END_WHILE;"},
            {"END_WHILE", "WHILE 循环结束"},
            {"RETURN"  , "无条件返回调用者"},
            {"EXIT"    , "退出当前循环"},
        };

        // 内置函数 -> 释义
        private static readonly Dictionary<string, string> FunctionDesc = new
            Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"USINT_TO_INT"  , "USINT→INT 类型转换"},
            {"INT_TO_DINT"   , "INT→DINT"},
            {"DINT_TO_INT"   , "DINT→INT（截断）"},
            {"INT_TO_REAL"   , "INT→REAL"},
            {"REAL_TO_INT"   , "REAL→INT（四舍五入到最近整数）"},
            {"REAL_TO_DINT"  , "REAL→DINT"},
            {"TRUNC"         , "REAL→INT（截断小数）"},
            {"ROUND"         , "REAL→INT（四舍五入）"},
            {"BOOL_TO_INT"   , "BOOL→INT（TRUE=1, FALSE=0）"},
            {"ABS"           , "绝对值"},
            {"SQRT"          , "平方根"},
        };

        // 基本类型名（用于构建池）
        private static readonly string[] TypeNames = {
            "INT","DINT","USINT","UINT","REAL","LREAL"
        };

        // ===== 构建补全池 =====
        public static List<SclCompletionItem> Build(List<LogicVar> externalVars, string source)
        {
            // The pool is built as keywords, then types, then built-in functions, then external
            // variables. Because the sort below runs afterwards, this order only decides which
            // entry wins a name clash.
            var pool = new List<SclCompletionItem>();
            // Names are compared ignoring case, so "if" and "IF" count as the same name.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. 关键字
            foreach (var kv in KeywordDesc)
                AddItem(pool, seen, new SclCompletionItem
                {
                    Text = kv.Key, Type = SclTokenType.Keyword, Description = kv.Value
                });

            // 2. 基本类型
            foreach (var t in TypeNames)
                AddItem(pool, seen, new SclCompletionItem
                {
                    Text = t, Type = SclTokenType.Type, Description = "数据类型"
                });

            // 3. 内置函数
            foreach (var kv in FunctionDesc)
                AddItem(pool, seen, new SclCompletionItem
                {
                    Text = kv.Key, Type = SclTokenType.Function, Description = kv.Value
                });

            // 4. 外部变量（同名已存在时不重复加入）
            if (externalVars != null)
            {
                foreach (var v in externalVars)
                {
                    var item = new SclCompletionItem
                    {
                        Text       = v.Name,
                        Type       = SclTokenType.Variable,
                        Description = v.TypeName + (string.IsNullOrEmpty(v.Comment) ? "" : " // " + v.Comment),
                        SourceType  = v.TypeName,
                        Comment     = v.Comment
                    };
                    // A variable is dropped when its name matches a keyword, type, function or
                    // earlier variable, ignoring case. For example, a variable named "Round" never
                    // appears.
                    AddItem(pool, seen, item);
                }
            }

            // 排序：按类型，同类型按字母
            pool.Sort(Compare);
            return pool;
        }

        // 查询：前缀匹配优先，其次包含匹配
        public static List<SclCompletionItem> Query(List<SclCompletionItem> pool,
                                                    string word, int max)
        {
            // An empty word is a prefix of every entry, so the result is the first max entries of
            // the pool.
            if (word == null) word = "";
            var prefixList = new List<SclCompletionItem>();
            var containsList = new List<SclCompletionItem>();
            int maxContains = max * 2;

            // The scan stops as soon as either list is full. With max = 10, that is 10 prefix hits
            // or 20 substring hits, whichever comes first.
            foreach (var it in pool)
            {
                if (Matches(it, word, true))
                {
                    prefixList.Add(it);
                    if (prefixList.Count >= max)
                        break;
                }
                else if (word.Length > 0 && Matches(it, word, false))
                {
                    containsList.Add(it);
                    if (containsList.Count >= maxContains)
                        break;
                }
            }

            // Substring hits only fill the slots that prefix hits leave free. Both groups keep the
            // pool's sorted order.
            while (prefixList.Count < max && containsList.Count > 0)
            {
                prefixList.Add(containsList[0]);
                containsList.RemoveAt(0);
            }

            return prefixList.Count > max
                ? prefixList.GetRange(0, max)
                : prefixList;
        }

        // 取光标前的当前单词
        public static string CurrentWord(string text, int caret, out int start)
        {
            // Scans backwards over ASCII letters, digits and '_' only. For "a := Tem" with caret
            // 8, start is 5 and the result is "Tem". If the caret follows a non-word character,
            // the result is empty and start equals caret. caret must lie between 0 and
            // text.Length.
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
            // Scans from the start of the text up to pos, keeping one state at a time. Markers
            // inside an open comment or string are ignored until that state closes.
            try
            {
                bool inStr   = false;
                char quote   = '\0';
                bool inLine  = false;   // //
                bool inBlock = false;   // (* *)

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
                        // A block comment ends at the first "*)" after its "(*".
                        if (c == ')' && i > 0 && text[i - 1] == '*') inBlock = false;
                        continue;
                    }
                    if (inStr)
                    {
                        // A string ends at the next instance of the same quote character. A double
                        // quote does not close a single-quoted string.
                        if (c == quote) inStr = false;
                        continue;
                    }

                    if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                    {
                        // Skips the second marker character so it is not scanned again as the
                        // start of something else.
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
                // Any state still open at pos puts the caret inside it. A line comment ends at
                // '\n', so the next line counts as outside.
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
            // The first entry added under a name is kept, and later duplicates are silently
            // ignored.
            if (seen.Contains(item.Text)) return;
            seen.Add(item.Text);
            pool.Add(item);
        }

        private static bool IsTypeName(string s)
        {
            for (int i = 0; i < TypeNames.Length; i++)
                if (string.Equals(TypeNames[i], s, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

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
            if (prefixOnly)
                return item.Text.StartsWith(word, StringComparison.OrdinalIgnoreCase);
            return item.Text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Ordering follows the numeric value of SclTokenType, not the order items were added. Ties
        /// are sorted by text, ignoring case.
        /// </summary>
        private static int Compare(SclCompletionItem a, SclCompletionItem b)
        {
            int ra = (int) a.Type, rb = (int) b.Type;
            if (ra != rb) return ra.CompareTo(rb);
            return string.Compare(a.Text, b.Text, StringComparison.OrdinalIgnoreCase);
        }
    }
}
