/*
 * Cleans TIA export names by trimming outer whitespace and then the symbol's double quotes.
 */
namespace zenrelin.S7Simulator
{
    /// <summary>TIA 导出里的名称文本。</summary>
    internal static class S7RegionResolver
    {
        /// <summary>去掉首尾空白与符号名的双引号：" \"Calc\" " → Calc。</summary>
        public static string Trim(string text)
        {
            return text.Trim().Trim('"');
        }
    }
}
