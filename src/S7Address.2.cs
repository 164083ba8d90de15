/*
 * Turns address text into a PLC area code, DB number, byte offset and bit index, and renders such
 * an address back as text. TryParse tries three patterns in a fixed order: DB addresses first,
 * then I, Q and M addresses with an optional bit, then the %-prefixed form that requires a bit.
 * The first pattern that matches decides the result. Each branch rejects a digit run beyond the
 * int range or a bit above 7. Parse wraps TryParse and throws its message as a FormatException,
 * and the value codec reads Area, DbNumber, ByteOffset, BitIndex and BitAddress from the result.
 */
using System;
using System.Text.RegularExpressions;

namespace zenrelin.S7Simulator
{
    /// <summary>PLC 地址解析与显示</summary>
    public sealed class S7Address
    {
        /// <summary>M 区与 DB 块的区域代码，同 PlcMemory</summary>
        public const byte AreaM = PlcMemory.AreaM;
        public const byte AreaDb = PlcMemory.AreaDB;

        private byte areaCode;
        /// <summary>
        /// Stays 0 for I, Q and M addresses, because only the DB branch of TryParse sets it.
        /// </summary>
        private int dbNo;
        private int byteIndex;
        private int bitIndex;
        /// <summary>
        /// Keeps the text exactly as it was given to TryParse, surrounding whitespace included.
        /// </summary>
        private string rawSpec;

        public byte Area { get { return this.areaCode; } set { this.areaCode = value; } }
        public int DbNumber { get { return this.dbNo; } set { this.dbNo = value; } }
        public int ByteOffset { get { return this.byteIndex; } set { this.byteIndex = value; } }
        public int BitIndex { get { return this.bitIndex; } set { this.bitIndex = value; } }
        public string Raw { get { return this.rawSpec; } set { this.rawSpec = value; } }
        /// <summary>
        /// Absolute bit number counted from byte 0, e.g. byte 10 bit 3 gives 10 * 8 + 3 = 83; the
        /// codec uses it for BOOL reads and writes.
        /// </summary>
        public int BitAddress { get { return this.byteIndex * 8 + this.bitIndex; } }

        /// <summary>
        /// Matches DB or DB_, the block number, a dot, an optional DB prefix and at most one type
        /// letter from X, W, D, B, '#' or '.', then the byte offset and an optional .bit, ignoring
        /// case and spaces. The type letter is discarded, so DB1.DBW10 and DB1.X10 both give block
        /// 1, byte 10, bit 0, while DB1.DBX10.3 gives bit 3.
        /// </summary>
        private static readonly Regex DbPattern = new Regex(
            @"^\s*(?:DB|DB_)\s*(\d+)\s*\.\s*(?:DB)?\s*[XWDB#.]?\s*(\d+)(?:\s*\.\s*(\d+))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Plain I, Q or M form such as M10 or M10.1; without the .bit part the bit index is 0.
        /// </summary>
        private static readonly Regex AreaPattern = new Regex(
            @"^\s*(I|Q|M)\s*(\d+)(?:\s*\.\s*(\d+))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Percent form such as %M10.1, where the bit part is required; it is tried last.
        /// </summary>
        private static readonly Regex TcPattern = new Regex(
            @"^\s*%\s*([IQM])\s*(\d+)\.(\d+)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public string ToDisplay()
        {
            // Any area code other than I, Q and M, including one set directly through Area, is
            // shown in DB form with the X letter whatever data type the address is used with, e.g.
            // DB1.DBX10.3.
            switch (this.areaCode)
            {
                case PlcMemory.AreaI: return "I" + this.byteIndex + "." + this.bitIndex;
                case PlcMemory.AreaQ: return "Q" + this.byteIndex + "." + this.bitIndex;
                case PlcMemory.AreaM: return "M" + this.byteIndex + "." + this.bitIndex;
                default: return "DB" + this.dbNo + ".DBX" + this.byteIndex + "." + this.bitIndex;
            }
        }

        public static bool TryParse(string text, out S7Address addr, out string error)
        {
            addr = null;
            error = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "地址为空";
                return false;
            }

            Match mDb = DbPattern.Match(text);
            if (mDb.Success)
            {
                // Only bitIdx is initialised, so a missing .bit part means bit 0; because && binds
                // tighter than ||, group 3 is parsed only when it matched.
                int dbNo, byteIdx, bitIdx = 0;
                // A digit run beyond the int range is reported, not thrown.
                if (!int.TryParse(mDb.Groups[1].Value, out dbNo) || !int.TryParse(mDb.Groups[2].Value, out byteIdx)
                    || mDb.Groups[3].Success && !int.TryParse(mDb.Groups[3].Value, out bitIdx))
                {
                    error = "地址数值超出范围";
                    return false;
                }
                // The groups hold digits only and cannot be negative, so this rejects bits 8 and
                // above, e.g. DB1.DBX0.8.
                if (bitIdx < 0 || bitIdx > 7)
                {
                    error = "位地址须在 0..7";
                    return false;
                }
                addr = new S7Address();
                addr.Area = PlcMemory.AreaDB;
                addr.DbNumber = dbNo;
                addr.ByteOffset = byteIdx;
                addr.BitIndex = bitIdx;
                addr.Raw = text;
                return true;
            }

            Match mArea = AreaPattern.Match(text);
            if (mArea.Success)
            {
                string region = mArea.Groups[1].Value.ToUpperInvariant();
                int byteIdx, bitIdx = 0;
                if (!int.TryParse(mArea.Groups[2].Value, out byteIdx)
                    || mArea.Groups[3].Success && !int.TryParse(mArea.Groups[3].Value, out bitIdx))
                {
                    error = "地址数值超出范围";
                    return false;
                }
                if (bitIdx < 0 || bitIdx > 7)
                {
                    error = "位地址须在 0..7";
                    return false;
                }
                addr = new S7Address();
                switch (region)
                {
                    case "I": addr.Area = PlcMemory.AreaI; break;
                    case "Q": addr.Area = PlcMemory.AreaQ; break;
                    default: addr.Area = PlcMemory.AreaM; break;
                }
                addr.ByteOffset = byteIdx;
                addr.BitIndex = bitIdx;
                addr.Raw = text;
                return true;
            }

            Match mTc = TcPattern.Match(text);
            if (mTc.Success)
            {
                string region = mTc.Groups[1].Value.ToUpperInvariant();
                int byteIdx, bitIdx;
                if (!int.TryParse(mTc.Groups[2].Value, out byteIdx) || !int.TryParse(mTc.Groups[3].Value, out bitIdx))
                {
                    error = "地址数值超出范围";
                    return false;
                }
                if (bitIdx < 0 || bitIdx > 7)
                {
                    error = "位地址须在 0..7";
                    return false;
                }
                addr = new S7Address();
                switch (region)
                {
                    case "I": addr.Area = PlcMemory.AreaI; break;
                    case "Q": addr.Area = PlcMemory.AreaQ; break;
                    default: addr.Area = PlcMemory.AreaM; break;
                }
                addr.ByteOffset = byteIdx;
                addr.BitIndex = bitIdx;
                addr.Raw = text;
                return true;
            }

            error = "无法识别的地址格式（示例：DB1.W0、DB1.DBW10 或 I0.0、Q0.0、M10.1）";
            return false;
        }

        public static S7Address Parse(string text)
        {
            S7Address addr;
            string err;
            if (!TryParse(text, out addr, out err))
            {
                // Carries the message that TryParse set.
                throw new FormatException(err);
            }
            return addr;
        }

        /// <summary>
        /// The data type and string length do not change the address; they are chosen separately.
        /// </summary>
        public static S7Address Parse(string text, S7DataType type, int stringLength)
        {
            return Parse(text);
        }
    }
}
