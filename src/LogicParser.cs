/*
 * Converts operand text from TIA export XML into this program's ST text by stripping symbol double
 * quotes and the % prefix of absolute addresses. Also holds a case-insensitive set of FB/FC names,
 * which IsPou consults.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace zenrelin.S7Simulator
{
    /// <summary>TIA 导出里的操作数与表达式 → 本程序的 ST 文本（SclSourceRenderer 与 TIA 导入用）。</summary>
    internal static class LogicParser
    {
        /// <summary>导入时收集的 POU（FB/FC）名，不分大小写。</summary>
        internal static readonly HashSet<string> Pous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsPou(string name)
        {
            return Pous.Contains(name);
        }

        /// <summary>去掉符号名的双引号与绝对地址的 %："Data".Speed → Data.Speed，%I0.0 → I0.0。</summary>
        public static string OperandToSt(string text)
        {
            // Quotes are stripped first, then the % only before I, Q, M or D: %DB1.DBX0.0 becomes
            // DB1.DBX0.0.
            return Regex.Replace(Regex.Replace(text.Trim(), "\"([^\"]*)\"", "$1"), "%(?=[IQMD])", "");
        }

        /// <summary>操作数或表达式节点的文本。</summary>
        public static void OperandToSt(XElement el, StringBuilder sb)
        {
            sb.Append(OperandToSt(el.Value));
        }

        /// <summary>赋值目标：一个操作数，写成不带空白的形式。</summary>
        public static void OperandToStOpd(XElement el, StringBuilder sb)
        {
            // Quotes go before the whitespace, so "Motor 1".Run becomes Motor 1.Run and then
            // Motor1.Run.
            sb.Append(Regex.Replace(OperandToSt(el.Value), "\\s+", ""));
        }
    }
}
