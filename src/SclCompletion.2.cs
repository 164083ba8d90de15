/*
 * Holds autocomplete data for an SCL editor. Three static tables hold 16 keywords and 11 standard
 * functions, each with a one-line description, plus 6 type names. Both dictionaries use
 * OrdinalIgnoreCase, so "end_if" and "END_IF" hit the same entry, while the type-name array
 * carries no comparer. Build takes external variables and source text, and Query filters a pool by
 * word and limit. As written, Build and Query return null, CurrentWord returns null with start 0,
 * the predicates return true and Compare returns 0.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    // SCL 编辑器自动补全：候选词池与按输入词过滤。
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

        /// <summary>构建候选词池：关键词、标准函数、数据类型名与程序变量。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<SclCompletionItem> Build(List<LogicVar> externalVars, string source)
        {
            // Returns null for any externalVars and source, so foreach over the result throws
            // NullReferenceException.
            return null;
        }

        /// <summary>按输入词过滤候选项，最多返回 max 项。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<SclCompletionItem> Query(List<SclCompletionItem> pool, string word, int max)
        {
            // Returns null whatever pool, word or max is given, including a max of 0 or below.
            return null;
        }

        /// <summary>取光标位置左侧的当前词，start 返回词起点。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string CurrentWord(string text, int caret, out int start)
        {
            // An out parameter must be assigned on every path, so start is 0 even when text is
            // empty or caret is past its end.
            start = 0;
            // The word comes back null, not empty, for every caret position.
            return null;
        }

        /// <summary>位置是否在注释或字符串字面量内。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsInCommentOrString(string text, int pos)
        {
            // Returns true for every position, so a caller that suppresses completion inside
            // comments or strings suppresses it everywhere.
            return true;
        }

        // 去重后插入候选池
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AddItem(List<SclCompletionItem> pool, HashSet<string> seen, SclCompletionItem item)
        {
        }

        // 是不是类型名
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsTypeName(string s)
        {
            // Reports true for any string, not only the six TypeNames entries, e.g.
            // IsTypeName("FOO") is true.
            return true;
        }

        // 是不是纯 ASCII 标识符
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsAsciiIdent(string name)
        {
            // Returns true for any name, including null, empty and non-ASCII text.
            return true;
        }

        // 是不是匹配
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool Matches(SclCompletionItem item, string word, bool prefixOnly)
        {
            // Returns true whether prefixOnly is set or not, so every item matches any word.
            return true;
        }

        /// <summary>候选项排序比较。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int Compare(SclCompletionItem a, SclCompletionItem b)
        {
            // Returning 0 makes every pair compare equal, and because List.Sort is unstable, a
            // sort using this comparison gives no ordering guarantee.
            return 0;
        }
    }
}
