/*
 * Converts between text typed by the user and the big-endian bytes of simulated controller memory,
 * for each S7 data type. Read fetches values from PlcMemory and renders them as invariant-culture
 * text. Write parses and range-checks the text before it touches memory, so a FormatException
 * leaves memory unchanged. STRING uses a shared encoding kept in a static field, while WSTRING
 * always uses UTF-16.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 将字符串输入/输出转换为 PLC 大端编码字节。
    /// </summary>
    public static class S7ValueCodec
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // 字符串编码,默认纯 ASCII
        private static Encoding stringEncoding = Encoding.ASCII;
        /// <summary>
        /// This setting is process-wide and is used by the overloads without an encoding argument.
        /// Assigning null restores ASCII.
        /// </summary>
        public static Encoding StringEncoding { get { return stringEncoding; } set { stringEncoding = value != null ? value : Encoding.ASCII; } }

        public static Encoding ParseStringEncoding(string name)
        {
            // Empty names and names the platform can't resolve both fall back to ASCII, so callers
            // get no error for an unknown code page.
            if (string.IsNullOrEmpty(name)) return Encoding.ASCII;
            try { return Encoding.GetEncoding(name); }
            catch { return Encoding.ASCII; }
        }

        // ------------------------------------------------------------------
        // 读取
        // ------------------------------------------------------------------

        public static string Read(PlcMemory memory, S7Address addr, S7DataType type, int stringLength, bool s7StringHeader)
        {
            return Read(memory, addr, type, stringLength, s7StringHeader, stringEncoding);
        }
        public static string Read(PlcMemory memory, S7Address addr, S7DataType type, int stringLength, bool s7StringHeader, Encoding enc)
        {
            switch (type)
            {
                case S7DataType.Bool:
                    return memory.ReadBit(addr.Area, addr.DbNumber, addr.ByteOffset, addr.BitIndex) ? "1" : "0";
                case S7DataType.Byte:
                    return memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, 1)[0].ToString(Inv);
                case S7DataType.Char:
                    // Each byte value becomes the UTF-16 code unit with the same number;
                    // StringEncoding is not consulted.
                    return ((char)memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, 1)[0]).ToString();
                case S7DataType.Word:
                    return memory.ReadInt(addr.Area, addr.DbNumber, addr.ByteOffset).ToString(Inv);
                case S7DataType.Int:
                    // Narrowing to short reads the 16-bit pattern as signed, so 65535 becomes -1.
                    // DINT below does the same for 32 bits.
                    return ((short)memory.ReadInt(addr.Area, addr.DbNumber, addr.ByteOffset)).ToString(Inv);
                case S7DataType.DWord:
                    return memory.ReadDInt(addr.Area, addr.DbNumber, addr.ByteOffset).ToString(Inv);
                case S7DataType.DInt:
                    return ((int)memory.ReadDInt(addr.Area, addr.DbNumber, addr.ByteOffset)).ToString(Inv);
                case S7DataType.Real:
                    // ToSingle decodes four big-endian bytes and turns NaN into 0. The R format
                    // prints enough digits to round-trip.
                    return ToSingle(memory.ReadReal(addr.Area, addr.DbNumber, addr.ByteOffset), 0).ToString("R", Inv);
                case S7DataType.LReal:
                    return ToDouble(memory.ReadLReal(addr.Area, addr.DbNumber, addr.ByteOffset), 0).ToString("R", Inv);
                case S7DataType.String:
                    return DecodeString(
                        memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, 2 + stringLength),
                        s7StringHeader, enc);
                case S7DataType.WString:
                    // WSTRING 编码不受代码页影响
                    return DecodeString(
                        memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, 4 + stringLength * 2),
                        s7StringHeader, Encoding.Unicode);
                default:
                    throw new InvalidOperationException("未知数据类型: " + type);
            }
        }

        // ------------------------------------------------------------------
        // 写入
        // ------------------------------------------------------------------

        public static void Write(PlcMemory memory, S7Address addr, S7DataType type, int stringLength, bool s7StringHeader, string text)
        {
            Write(memory, addr, type, stringLength, s7StringHeader, text, stringEncoding);
        }
        public static void Write(PlcMemory memory, S7Address addr, S7DataType type, int stringLength, bool s7StringHeader, string text, Encoding enc)
        {
            switch (type)
            {
                case S7DataType.Bool:
                {
                    bool value = ParseBool(text);
                    memory.WriteBit(addr.Area, addr.DbNumber, addr.ByteOffset, addr.BitIndex, value);
                    return;
                }
                case S7DataType.Byte:
                {
                    // The range is checked before the cast, so the cast to byte never truncates.
                    long v = ParseLong(text, 0, 0xFF);
                    memory.WriteByte(addr.Area, addr.DbNumber, addr.ByteOffset, (byte)v);
                    return;
                }
                case S7DataType.Char:
                {
                    if (string.IsNullOrEmpty(text))
                    {
                        throw new FormatException("CHAR 值不能为空");
                    }
                    // Only the first character is stored, and the cast keeps the low 8 bits of its
                    // UTF-16 code unit without using StringEncoding.
                    memory.WriteByte(addr.Area, addr.DbNumber, addr.ByteOffset, (byte)text[0]);
                    return;
                }
                case S7DataType.Word:
                {
                    long v = ParseLong(text, 0, 0xFFFF);
                    memory.WriteInt(addr.Area, addr.DbNumber, addr.ByteOffset, (int)v);
                    return;
                }
                case S7DataType.Int:
                {
                    // The signed INT range is checked here, and the value then goes to WriteInt as
                    // a plain int, the same call WORD uses.
                    long v = ParseLong(text, short.MinValue, short.MaxValue);
                    memory.WriteInt(addr.Area, addr.DbNumber, addr.ByteOffset, (int)v);
                    return;
                }
                case S7DataType.DWord:
                {
                    // Parsing as ulong rejects negative text as a format error; values above 32
                    // bits are caught by the check below.
                    ulong v = ParseULong(text);
                    if (v > uint.MaxValue)
                    {
                        throw new FormatException("DWORD 值超出范围(0~4294967295)");
                    }
                    memory.WriteDInt(addr.Area, addr.DbNumber, addr.ByteOffset, (uint)v);
                    return;
                }
                case S7DataType.DInt:
                {
                    long v = ParseLong(text, int.MinValue, int.MaxValue);
                    // Casting through int to uint keeps the two's-complement bits, so -1 is
                    // written as 0xFFFFFFFF.
                    memory.WriteDInt(addr.Area, addr.DbNumber, addr.ByteOffset, (uint)(int)v);
                    return;
                }
                case S7DataType.Real:
                {
                    double v;
                    // Integer text must fit the int range and is converted via int to float, so
                    // 16777217 is stored as 16777216. Any other text is parsed as a double and
                    // must be finite.
                    if (!TryParseInteger(text, out _))
                    {
                        if (!double.TryParse(text, NumberStyles.Float, Inv, out v) ||
                            double.IsNaN(v) || double.IsInfinity(v))
                        {
                            throw new FormatException("REAL 值范围非法: " + text);
                        }
                        memory.WriteReal(addr.Area, addr.DbNumber, addr.ByteOffset, (float)v);
                        return;
                    }
                    v = ParseLong(text, int.MinValue, int.MaxValue);
                    memory.WriteReal(addr.Area, addr.DbNumber, addr.ByteOffset, (float)(int)v);
                    return;
                }
                case S7DataType.LReal:
                {
                    double v;
                    // Rejects unparseable, NaN and infinite input. Because of the invariant
                    // culture, the decimal separator is always '.'.
                    if (!double.TryParse(text, NumberStyles.Float, Inv, out v) ||
                        double.IsNaN(v) || double.IsInfinity(v))
                    {
                        throw new FormatException("LREAL 值范围非法: " + text);
                    }
                    memory.WriteLReal(addr.Area, addr.DbNumber, addr.ByteOffset, v);
                    return;
                }
                case S7DataType.String:
                {
                    // With the header flag the capacity is capped at 253 whatever stringLength
                    // says. The limit counts encoded bytes, so a multi-byte encoding allows fewer
                    // characters.
                    int max = s7StringHeader ? Math.Min(253, stringLength) : stringLength;
                    var bytes = enc.GetBytes(text ?? "");
                    if (bytes.Length > max)
                    {
                        throw new FormatException("STRING 长度范围(0~" + max + ")");
                    }
                    int activation = 2 + stringLength; // current block size fixed
                    var buf = new byte[activation];
                    // Example: stringLength 10, header flag set, text ABC gives a 12-byte buffer
                    // [253, 3, 'A', 'B', 'C', then seven zeros], written in one call.
                    buf[0] = s7StringHeader ? (byte)253 : (byte)stringLength;
                    buf[1] = (byte)bytes.Length;  // current length = chars written
                    Array.Copy(bytes, 0, buf, 2, bytes.Length);
                    // fill remaining with 0x00
                    for (int i = 2 + bytes.Length; i < activation; i++)
                        buf[i] = 0x00;
                    memory.WriteBytes(addr.Area, addr.DbNumber, addr.ByteOffset, buf);
                    return;
                }
                case S7DataType.WString:
                {
                    // The capacity counts UTF-16 code units, so a character outside the basic
                    // plane uses two.
                    int max = s7StringHeader ? Math.Min(254, stringLength) : stringLength;
                    var bytes = Encoding.BigEndianUnicode.GetBytes(text ?? "");
                    int chars = bytes.Length / 2;
                    if (chars > max)
                    {
                        throw new FormatException("WSTRING 长度范围(0~" + max + ")");
                    }
                    int activation = 4 + stringLength * 2;
                    var buf = new byte[activation];
                    buf[0] = 0x00;
                    // Header layout: a zero byte, the maximum-length byte, then the current length
                    // as a big-endian 16-bit value at offset 2.
                    buf[1] = s7StringHeader ? (byte)254 : (byte)stringLength;
                    WriteU16(buf, 2, chars);
                    // Characters are copied high byte first, as the controller stores them.
                    // Example: 'Hi' with stringLength 4 and the header flag gives
                    // [0, 254, 0, 2, 0, 'H', 0, 'i', 0, 0, 0, 0].
                    Array.Copy(bytes, 0, buf, 4, bytes.Length);
                    // zero fill remaining characters (2 bytes each)
                    for (int i = 4 + bytes.Length; i < activation; i++)
                        buf[i] = 0x00;
                    memory.WriteBytes(addr.Area, addr.DbNumber, addr.ByteOffset, buf);
                    return;
                }
                default:
                    throw new InvalidOperationException("未知数据类型: " + type);
            }
        }

        // ------------------------------------------------------------------
        // 数值显示
        // ------------------------------------------------------------------

        public static string FormatNumber(S7DataType type, double value)
        {
            switch (type)
            {
                case S7DataType.Bool:
                    // Any value of 0.5 or more shows as 1, so 0.7 shows 1 and 0.49 shows 0.
                    return (value >= 0.5) ? "1" : "0";
                case S7DataType.Real:
                    // 浮点格式化显示
                    return value.ToString("G9", Inv);
                case S7DataType.LReal:
                    // G17 gives enough significant digits for any double to round-trip, as G9 does
                    // for float.
                    return value.ToString("G17", Inv);
                default:
                    // Math.Round uses banker's rounding by default, so 2.5 shows as 2 and 3.5 as
                    // 4.
                    return Math.Round(value).ToString(Inv);
            }
        }

        // ------------------------------------------------------------------
        // 内部工具
        // ------------------------------------------------------------------

        private static bool ParseBool(string s)
        {
            // Null is treated as empty, which matches nothing and throws. Matching ignores case
            // and surrounding whitespace, so ' on ' is true.
            string t = (s ?? "").Trim().ToUpperInvariant();
            if (t == "1" || t == "TRUE" || t == "真" || t == "开" || t == "ON")
            {
                return true;
            }
            if (t == "0" || t == "FALSE" || t == "假" || t == "关" || t == "OFF")
            {
                return false;
            }
            throw new FormatException("BOOL 值只能为 0/1/TRUE/FALSE: " + s);
        }

        private static long ParseLong(string s, long min, long max)
        {
            long v;
            // NumberStyles.Integer allows a leading sign and surrounding whitespace but no decimal
            // point or thousands separator, so 1.0 is a format error.
            if (!long.TryParse((s ?? "").Trim(), NumberStyles.Integer, Inv, out v))
            {
                throw new FormatException("整数格式非法: " + s);
            }
            if (v < min || v > max)
            {
                throw new FormatException("值超出范围(" + min + "~" + max + "): " + s);
            }
            return v;
        }

        private static ulong ParseULong(string s)
        {
            ulong v;
            // The only limit here is the ulong range; callers check their own maximum.
            if (!ulong.TryParse((s ?? "").Trim(), NumberStyles.Integer, Inv, out v))
            {
                throw new FormatException("整数格式非法: " + s);
            }
            return v;
        }

        private static bool TryParseInteger(string s, out long value)
        {
            // Accepts exactly the text that ParseLong accepts before its range check, which lets
            // the REAL path choose integer handling.
            return long.TryParse((s ?? "").Trim(), NumberStyles.Integer, Inv, out value);
        }

        private static string DecodeString(byte[] buf, bool s7StringHeader, Encoding enc)
        {
            int chars;
            // The WSTRING layout is chosen by reference comparison with Encoding.Unicode, which is
            // what Read passes for WSTRING. Any other encoding takes the single-byte STRING
            // layout.
            if (enc == Encoding.Unicode)
            {
                if (s7StringHeader)
                {
                    // S7 extended WSTRING header: [max(2)] [current(2)]
                    chars = ReadU16(buf, 2);
                }
                else
                {
                    // relative WSTRING header: [00] [maxUnicodeChars(1)] [current(2)]
                    int current = ReadU16(buf, 2);
                    // Without the header flag, the current length Write stored is used, limited to
                    // the characters the buffer can hold.
                    int bytesAvailable = (buf.Length - 4) / 2;
                    chars = Math.Min(current, bytesAvailable);
                }
                // Clamping to the bytes after the 4-byte header keeps an oversized length from
                // reading past the buffer.
                int byteLen = Math.Min(chars * 2, buf.Length - 4);
                return Encoding.BigEndianUnicode.GetString(buf, 4, byteLen);
            }
            else
            {
                if (s7StringHeader)
                {
                    // S7 extended STRING header: [max(1)] [current(1)] — current at offset 1
                    chars = buf[1];
                }
                else
                {
                    // relative STRING header: [max(1)] [current(1)] — Write stores current either way
                    chars = buf[1];
                }
                // Example: header flag set, buffer [253, 3, 'A', 'B', 'C', ...] gives chars 3.
                // The length is clamped to the data bytes present.
                int byteLen = Math.Min(chars, buf.Length - 2);
                return enc.GetString(buf, 2, byteLen);
            }
        }

        private static int ReadU16(byte[] b, int o)
        {
            // Big-endian: bytes 0x01, 0x02 give 258.
            return (b[o] << 8) | b[o + 1];
        }

        private static int ReadU32(byte[] b, int o)
        {
            // The result is an int, so values with the top bit set come out negative; callers cast
            // to uint to keep the bits.
            return (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
        }

        private static void WriteU16(byte[] b, int o, int v)
        {
            b[o] = (byte)((v >> 8) & 0xFF);
            b[o + 1] = (byte)(v & 0xFF);
        }

        private static void WriteU32(byte[] b, int o, uint v)
        {
            b[o] = (byte)((v >> 24) & 0xFF);
            b[o + 1] = (byte)((v >> 16) & 0xFF);
            b[o + 2] = (byte)((v >> 8) & 0xFF);
            b[o + 3] = (byte)(v & 0xFF);
        }

        private static float ToSingle(byte[] b, int o)
        {
            uint u = (uint)ReadU32(b, o);
            // GetBytes and ToSingle both use host byte order, so this round trip reinterprets the
            // bits of u as a float on any host.
            float f = BitConverter.ToSingle(BitConverter.GetBytes(u), 0);
            return float.IsNaN(f) ? 0.0f : f;
        }

        private static double ToDouble(byte[] b, int o)
        {
            // The first four bytes form the high word and the next four the low word, as
            // big-endian order requires.
            ulong u = ((ulong)(uint)ReadU32(b, o) << 32) | (uint)ReadU32(b, o + 4);
            double d = BitConverter.ToDouble(BitConverter.GetBytes(u), 0);
            return double.IsNaN(d) ? 0.0 : d;
        }
    }
}
