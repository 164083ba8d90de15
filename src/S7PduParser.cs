/*
 * Turns raw S7 PDU bytes into log text. DescribeService and AreaName name a function code and a
 * memory area, and ParseDetail walks the header, the parameter block and, for read and write jobs,
 * each variable item and its write data. ParseDetail reads 16-bit fields big-endian through Word,
 * and names items with AreaName and TransportName. Every byte index comes from the header's own
 * length and count fields. If those run past the array, the exception is caught and the text built
 * so far is returned with an incomplete marker.
 */
using System;
using System.Text;

namespace zenrelin.S7Simulator
{
    /// <summary>S7 报文头第 2 字节：报文类型</summary>
    public enum S7PduType : byte
    {
        /// <summary>
        /// ParseDetail casts byte 1 straight to this enum, so a byte with no named member still
        /// converts and prints as its number.
        /// </summary>
        Job = 1,
        Ack = 2,
        AckData = 3,
        UserData = 7
    }

    /// <summary>
    /// 报文日志用的 S7 报文解析：服务名称，以及报文头、参数与变量项的文本。
    /// </summary>
    public static class S7PduParser
    {
        /// <summary>服务名称。UserData 的功能在参数里，这里只给出类型。</summary>
        public static string DescribeService(byte fn, S7PduType type)
        {
            // UserData returns before fn is examined, so the function byte passed in is ignored
            // for that type.
            if (type == S7PduType.UserData) return "用户数据";
            // The same names serve requests and replies, because ParseDetail always passes Job
            // here.
            switch (fn)
            {
                case 0x04: return "读变量";
                case 0x05: return "写变量";
                case 0xF0: return "建立通信";
                // An unlisted code such as 0x1A gives "功能 0x1A".
                default: return "功能 0x" + fn.ToString("X2");
            }
        }

        /// <summary>区域名称：I、Q、M、DB1…</summary>
        public static string AreaName(byte area, int db)
        {
            // The db number is used only for DB and DI, e.g. area DB with db 5 gives "DB5". Every
            // other area ignores it.
            switch (area)
            {
                case PlcMemory.AreaI: return "I";
                case PlcMemory.AreaQ: return "Q";
                case PlcMemory.AreaM: return "M";
                case PlcMemory.AreaDB: return "DB" + db;
                case PlcMemory.AreaDI: return "DI" + db;
                case PlcMemory.AreaC: return "C";
                case PlcMemory.AreaT: return "T";
                default: return "区域 0x" + area.ToString("X2");
            }
        }

        /// <summary>
        /// Names the transport-size byte of a request item. An unlisted value such as 0x09 comes
        /// back as "0x09".
        /// </summary>
        static string TransportName(byte ts)
        {
            switch (ts)
            {
                case 0x01: return "BIT";
                case 0x02: return "BYTE";
                case 0x03: return "CHAR";
                case 0x04: return "WORD";
                case 0x05: return "INT";
                case 0x06: return "DWORD";
                case 0x07: return "DINT";
                case 0x08: return "REAL";
                case 0x1C: return "COUNTER";
                case 0x1D: return "TIMER";
                default: return "0x" + ts.ToString("X2");
            }
        }

        /// <summary>
        /// Reads a big-endian 16-bit value, e.g. bytes 0x01 0x2C give 300. An index past the end
        /// throws, and ParseDetail's catch turns that into the incomplete marker.
        /// </summary>
        static int Word(byte[] b, int i) { return (b[i] << 8) | b[i + 1]; }

        /// <summary>
        /// 解析报文头、参数与变量项，每部分一行。报文不完整时给出已解析的部分。
        /// </summary>
        public static string ParseDetail(byte[] pdu)
        {
            var sb = new StringBuilder();
            // A null PDU yields an empty string without the marker. A PDU that is present but too
            // short is handled by the catch instead.
            if (pdu == null) return string.Empty;
            try
            {
                var type = (S7PduType)pdu[1];
                // Parameter length sits in bytes 6–7 and data length in bytes 8–9. The parameter
                // block starts at p and the data block at p + parLen.
                int parLen = Word(pdu, 6), dataLen = Word(pdu, 8);
                // Ack and AckData headers carry the error class and code in bytes 10 and 11.
                int p = type == S7PduType.Ack || type == S7PduType.AckData ? 12 : 10;
                sb.Append("类型 ").Append(type).Append("，引用 ").Append(Word(pdu, 4))
                  .Append("，参数 ").Append(parLen).Append(" 字节，数据 ").Append(dataLen).Append(" 字节");
                // Byte 10 becomes the high byte, so error class 0x81 with code 0x04 prints as
                // "0x8104".
                if (p == 12) sb.Append("，错误 0x").Append(Word(pdu, 10).ToString("X4"));
                // With no parameter block there is nothing more to decode, so the text stays one
                // line.
                if (parLen == 0) return sb.ToString();
                // For UserData, the function group is the low nibble of the byte at p + 5. For an
                // SZL read, the SZL id and index are words 4 and 6 bytes into the data block at p
                // + parLen.
                if (type == S7PduType.UserData)
                {
                    // Parameters: 00 01 12, length, method, type/group, subfunction, sequence.
                    sb.AppendLine().Append("功能组 ").Append(pdu[p + 5] & 0x0F).Append("，子功能 ").Append(pdu[p + 6]).Append("，序号 ").Append(pdu[p + 7]);
                    // Read SZL (group 4, subfunction 1): data FF 09, length, SZL id, index.
                    if ((pdu[p + 5] & 0x0F) == 4 && pdu[p + 6] == 1)
                        sb.AppendLine().Append("读 SZL ID 0x").Append(Word(pdu, p + parLen + 4).ToString("X4")).Append("，索引 0x").Append(Word(pdu, p + parLen + 6).ToString("X4"));
                    return sb.ToString();
                }
                // For Job, Ack and AckData, the first parameter byte is the function code.
                byte fn = pdu[p];
                sb.AppendLine().Append(DescribeService(fn, S7PduType.Job));
                // Setup communication lists the two AMQ values at p + 2 and p + 4 and the PDU size
                // at p + 6.
                if (fn == 0xF0)
                {
                    sb.Append("：AMQ ").Append(Word(pdu, p + 2)).Append("/").Append(Word(pdu, p + 4)).Append("，PDU ").Append(Word(pdu, p + 6)).Append(" 字节");
                    return sb.ToString();
                }
                // Replies to read and write, and any other function, stop after the service name.
                // Only Job requests list their items.
                if ((fn != 0x04 && fn != 0x05) || type != S7PduType.Job) return sb.ToString();
                // The item count is the second parameter byte. d starts at the data block, which
                // follows the parameters directly.
                int count = pdu[p + 1], d = p + parLen;
                sb.Append("，").Append(count).Append(" 项");
                for (int i = 0; i < count; i++)
                {
                    // Item: 12 0A 10, transport size, count, DB, area, bit address (3 bytes).
                    int q = p + 2 + i * 12;
                    // q steps 12 bytes per item after the 2-byte function/count header. The 24-bit
                    // bit address splits into byte and bit, e.g. 0x000053 = 83 gives 10.3.
                    int bit = (pdu[q + 9] << 16) | (pdu[q + 10] << 8) | pdu[q + 11];
                    sb.AppendLine().Append("  ").Append(i + 1).Append(". ").Append(AreaName(pdu[q + 8], Word(pdu, q + 6)))
                      .Append(" ").Append(bit >> 3).Append(".").Append(bit & 7).Append(" ").Append(TransportName(pdu[q + 3])).Append("×").Append(Word(pdu, q + 4));
                    // A read request carries no data, so only the address line is printed.
                    if (fn != 0x05) continue;
                    // Write data: return code, transport size, length (bits for 0x03/0x04), data padded to even.
                    int len = Word(pdu, d + 2), bytes = pdu[d + 1] == 0x03 || pdu[d + 1] == 0x04 ? (len + 7) / 8 : len;
                    // Transport 0x03 or 0x04 gives a length in bits, e.g. 16 bits → (16 + 7) / 8 =
                    // 2 bytes. Other transports give the length in bytes.
                    var data = new byte[bytes];
                    // A data block shorter than the stated length throws here, and the catch marks
                    // the text as incomplete.
                    Buffer.BlockCopy(pdu, d + 4, data, 0, data.Length);
                    sb.Append(" = ").Append(S7Hex.Dump(data, 16));
                    // Moves past the 4-byte data header, the data and a pad byte after odd
                    // lengths, e.g. 3 data bytes advance d by 8.
                    d += 4 + bytes + bytes % 2;
                }
            }
            catch (Exception)
            {
                // Earlier lines remain, so the log shows everything decoded up to the failing
                // offset.
                sb.Append("（报文不完整）");
            }
            return sb.ToString();
        }
    }
}
