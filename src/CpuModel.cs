using System;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 根据模块型号字符串解析受支持的型号
    /// </summary>
    public static class CpuModel
    {
        /// <summary>
        /// 无法识别的型号
        /// </summary>
        public const int Unknown = -1;

        /// <summary>
        /// 将模块型号解析为硬件编辑器列表顺序：
        /// 0 = S7-1200 / 1500，1 = S7-300，2 = S7-400，3 = S7-200 SMART，-1 = 无法识别
        /// </summary>
        public static int Resolve(string model)
        {
            // A null or empty model resolves to Unknown without scanning.
            if (string.IsNullOrEmpty(model)) return Unknown;

            // Input is upper-cased and stripped to A–Z and 0–9, so "S7-200 SMART" becomes
            // "S7200SMART" and tokens match regardless of spaces or dashes.
            string s = Compact(model);

            // S7-200 SMART 优先判断：标题中常为 S7-200SMART 或 S7-200 SMART
            if (IsSmart200Name(s)) return 3;

            // 系统标题通常形如"S7-300 [CPU 315-2 PN/DP]" / "SIMATIC 400"
            if (Has(s, "300")) return 1;
            // The order matters: the 200 SMART test runs first, and 1200/1500 is tested last.
            if (Has(s, "400")) return 2;
            if (Has(s, "1200") || Has(s, "1500")) return 0;

            return Unknown;
        }

        /// <summary>
        /// 识别 S7-200 SMART 型号名。避免把 "S7-1200" 误判成 200：
        /// 只在含 "SMART" 标记，或裸 "200"（不属于 "1200"）时才成立。
        /// </summary>
        private static bool IsSmart200Name(string s)
        {
            if (Has(s, "SMART")) return true;
            // 排除 "1200" 中包含的 "200"
            int i = s.IndexOf("200", StringComparison.Ordinal);
            while (i >= 0)
            {
                // A "200" counts unless it is preceded by '1'. For example, in "S71200" the match
                // at index 3 follows '1' and is skipped, while in "S7200" it follows '7' and
                // counts.
                if (i == 0 || s[i - 1] != '1') return true;
                i = s.IndexOf("200", i + 1, StringComparison.Ordinal);
            }
            return false;
        }

        private static string Compact(string s)
        {
            var chars = s.ToUpperInvariant().ToCharArray();
            int n = 0;
            for (int k = 0; k < chars.Length; k++)
            {
                char c = chars[k];
                // Every other character is dropped. The array is compacted in place, and n is the
                // kept length.
                if (c >= 'A' && c <= 'Z' || c >= '0' && c <= '9') chars[n++] = c;
            }
            return new string(chars, 0, n);
        }

        private static bool Has(string s, string token)
        {
            return s.IndexOf(token, StringComparison.Ordinal) >= 0;
        }
    }
}
