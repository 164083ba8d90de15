/*
 * Parses text such as DB7.DBX3.5, %I0.0, M10.3 or Q8 into an area code, data block number, byte
 * offset and bit index, and formats it back for display. TryParse trims the input and then tries
 * the percent-prefixed pattern, the data-block pattern and the plain area pattern in that order;
 * the first match wins. Parse wraps TryParse and throws FormatException with the same message.
 */
using System;
using System.Text.RegularExpressions;

namespace zenrelin.S7Simulator
{
    /// <summary>S7 地址,例如 DB7.DBX3.5 / DB22.DBD14 / MD200 / IB4 / QW8</summary>
    public sealed class S7Address
    {
        public byte Area { get; set; }          // S7Area.DB / M / I / Q
        public int DbNumber { get; set; }       // 仅 DB 区有效
        public int ByteOffset { get; set; }     // 字节偏移
        public int BitIndex { get; set; }       // 位索引(0-7),非布尔则为 0
        public string Raw { get; set; }         // 原始文本

        /// <summary>TIA "绝对位地址" = ByteOffset*8 + BitIndex</summary>
        public int BitAddress
        {
            // Example: DB7.DBX3.5 gives 3*8+5 = 29. The mask keeps an index set outside 0-7 within
            // that range.
            get { return ByteOffset * 8 + (BitIndex & 0x07); }
        }

        public string ToDisplay()
        {
            string prefix;
            switch (Area)
            {
                case S7Area.DB: prefix = "DB" + DbNumber + ".DB"; break;
                case S7Area.M: prefix = "M"; break;
                case S7Area.I: prefix = "I"; break;
                case S7Area.Q: prefix = "Q"; break;
                default: prefix = "?"; break;
            }
            if (Area == S7Area.DB)
            {
                return prefix + ByteOffset + "." + BitIndex;
            }
            return prefix + ByteOffset + "." + BitIndex;
        }

        /// <summary>
        /// Accepts 'DB', the block number, '.DB', an optional X, the byte offset and an optional
        /// single-digit bit, ignoring case. Whitespace may follow DB or X, and the X group does not
        /// change the result.
        /// </summary>
        private static readonly Regex DbPattern = new Regex(
            @"^DB\s*(\d+)\.DB\s*(X?)\s*(\d+)(?:\.(\d))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex AreaPattern = new Regex(
            @"^([MIQ])\s*(X?)\s*(\d+)(?:\.(\d))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Requires the leading % and allows no space between the optional X and the offset.
        /// </summary>
        private static readonly Regex TcPattern = new Regex(
            @"^%([IQM])\s*(X?)(\d+)(?:\.(\d))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool TryParse(string text, out S7Address addr, out string error)
        {
            addr = null;
            error = null;

            if (text == null)
            {
                error = "S7 地址为空";
                return false;
            }
            text = text.Trim();
            if (text.Length == 0)
            {
                error = "S7 地址为空";
                return false;
            }

            S7Address a = new S7Address { Raw = text };

            // %I0.0 / %Q0.0 / %M200 — TIA 风格地址,映射到 I/Q/M 区
            var mTc = TcPattern.Match(text);
            if (mTc.Success)
            {
                char tag = mTc.Groups[1].Value.ToUpperInvariant()[0];
                a.Area = tag == 'I' ? S7Area.I : (tag == 'Q' ? S7Area.Q : S7Area.M);
                // A digit run beyond the int range is reported, not thrown.
                int offset;
                if (!int.TryParse(mTc.Groups[3].Value, out offset))
                {
                    error = "地址数值超出范围: " + text;
                    return false;
                }
                a.ByteOffset = offset;
                bool hasDot = mTc.Groups[4].Value.Length > 0;
                // With no bit part the bit is 0, so %M200 addresses bit 0 of byte 200.
                a.BitIndex = hasDot ? int.Parse(mTc.Groups[4].Value) : 0;
                // The pattern captures a single digit, so 8 and 9 get past it and are rejected
                // here.
                if (a.BitIndex > 7)
                {
                    error = "位索引超出范围(0-7): " + text;
                    return false;
                }
                addr = a;
                return true;
            }

            var m = DbPattern.Match(text);
            if (m.Success)
            {
                a.Area = S7Area.DB;
                int dbNo, offset;
                if (!int.TryParse(m.Groups[1].Value, out dbNo) || !int.TryParse(m.Groups[3].Value, out offset))
                {
                    error = "地址数值超出范围: " + text;
                    return false;
                }
                a.DbNumber = dbNo;
                a.ByteOffset = offset;
                bool hasDot = m.Groups[4].Value.Length > 0;
                a.BitIndex = hasDot ? int.Parse(m.Groups[4].Value) : 0;
                if (a.BitIndex > 7)
                {
                    error = "位索引超出范围(0-7): " + text;
                    return false;
                }
                addr = a;
                return true;
            }

            m = AreaPattern.Match(text);
            if (m.Success)
            {
                char area = m.Groups[1].Value.ToUpperInvariant()[0];
                switch (area)
                {
                    case 'M': a.Area = S7Area.M; break;
                    case 'I': a.Area = S7Area.I; break;
                    case 'Q': a.Area = S7Area.Q; break;
                    default:
                        error = "未知区域字母: " + area;
                        return false;
                }
                int offset;
                if (!int.TryParse(m.Groups[3].Value, out offset))
                {
                    error = "地址数值超出范围: " + text;
                    return false;
                }
                a.ByteOffset = offset;
                bool hasDot = m.Groups[4].Value.Length > 0;
                a.BitIndex = hasDot ? int.Parse(m.Groups[4].Value) : 0;
                if (a.BitIndex > 7)
                {
                    error = "位索引超出范围(0-7): " + text;
                    return false;
                }
                addr = a;
                return true;
            }

            error = "无法解析的 S7 地址: " + text;
            return false;
        }

        public static S7Address Parse(string text)
        {
            string error;
            S7Address addr;
            if (!TryParse(text, out addr, out error))
            {
                throw new FormatException(error);
            }
            return addr;
        }
    }
}
