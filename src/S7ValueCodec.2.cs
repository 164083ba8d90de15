/*
 * Converts between text values and the big-endian bytes held in PlcMemory, one data type at a
 * time. Read fetches the type's byte count at the address's area, DB number and byte offset, or
 * its absolute bit for BOOL, then decodes the bytes and formats them with the invariant culture.
 * Write parses the text, clamps integers to the type's range, encodes them big-endian and writes
 * the whole field in one WriteBytes call. Strings use a shared, replaceable encoding and can carry
 * the two-byte S7 header of maximum and current length. FormatNumber applies the same integer
 * clamping to a double without touching memory.
 */
using System;
using System.Globalization;
using System.Text;

namespace zenrelin.S7Simulator
{
    /// <summary>值 ↔ 内存字节（S7 字节序 Big Endian）</summary>
    public static class S7ValueCodec
    {
        /// <summary>
        /// Used for number formatting and for the double parses, so the decimal separator is a dot
        /// regardless of the machine culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Static and shared by every caller; the Read and Write overloads without an Encoding
        /// argument use whatever was set last.
        /// </summary>
        private static Encoding stringEncoding = Encoding.ASCII;

        public static Encoding StringEncoding
        {
            get { return stringEncoding; }
            // Null resets to ASCII, so the field never holds null.
            set { stringEncoding = (value != null) ? value : Encoding.ASCII; }
        }

        public static Encoding ParseStringEncoding(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return Encoding.ASCII;
            }
            // Trimmed and upper-cased first, so ' utf8 ' and 'Utf-8' both select UTF-8.
            string key = name.Trim().ToUpperInvariant();
            switch (key)
            {
                case "ASCII":
                    return Encoding.ASCII;
                case "UTF-8":
                case "UTF8":
                    return Encoding.UTF8;
                default:
                    // Any other name is a code page number such as "936" or an encoding name such
                    // as "GB2312"; an unknown one falls back to ASCII.
                    try
                    {
                        int codePage;
                        return int.TryParse(key, out codePage) ? Encoding.GetEncoding(codePage) : Encoding.GetEncoding(key);
                    }
                    catch
                    {
                        return Encoding.ASCII;
                    }
            }
        }

        public static string Read(PlcMemory memory, S7Address addr, S7DataType type, int stringLength, bool s7StringHeader)
        {
            return Read(memory, addr, type, stringLength, s7StringHeader, stringEncoding);
        }

        public static string Read(PlcMemory memory, S7Address addr, S7DataType type, int stringLength, bool s7StringHeader, Encoding enc)
        {
            switch (type)
            {
                case S7DataType.Bool:
                    // BOOL works on the absolute bit number, e.g. DB1.DBX10.3 reads bit 83, and
                    // shows it as 1 or 0.
                    return memory.ReadBit(addr.Area, addr.DbNumber, addr.BitAddress) ? "1" : "0";
                case S7DataType.Byte:
                    return memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, 1)[0].ToString(Inv);
                case S7DataType.Word:
                    return ReadU16(memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, 2), 0).ToString(Inv);
                case S7DataType.Int:
                    {
                        // The short cast reinterprets the 16 bits as signed, e.g. bytes FF FE read
                        // as 65534 and show as -2.
                        return ((short)ReadU16(memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, 2), 0)).ToString(Inv);
                    }
                case S7DataType.DWord:
                    {
                        // ReadU32 returns a signed int, and the uint cast restores the unsigned
                        // value, e.g. FF FF FF FF is -1 as int and shows as 4294967295.
                        return ((uint)ReadU32(memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, 4), 0)).ToString(Inv);
                    }
                case S7DataType.DInt:
                    // DINT keeps the signed int from ReadU32 as it is.
                    return ReadU32(memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, 4), 0).ToString(Inv);
                case S7DataType.Real:
                    {
                        float f = ToSingle(memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, 4), 0);
                        // NaN and infinities display as 0; finite values use round-trip format, so
                        // the shown text parses back to the same float.
                        return float.IsNaN(f) || float.IsInfinity(f) ? "0" : f.ToString("R", Inv);
                    }
                case S7DataType.LReal:
                    {
                        double f = ToDouble(memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, 8), 0);
                        return double.IsNaN(f) || double.IsInfinity(f) ? "0" : f.ToString("R", Inv);
                    }
                case S7DataType.String:
                    {
                        // With the header the read covers both header bytes plus stringLength,
                        // e.g. 10 gives 12 bytes.
                        int total = stringLength + (s7StringHeader ? 2 : 0);
                        byte[] buf = memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, total);
                        return DecodeString(buf, s7StringHeader, enc);
                    }
                default:
                    return memory.ReadBytes(addr.Area, addr.DbNumber, addr.ByteOffset, 1)[0].ToString(Inv);
            }
        }

        public static void Write(PlcMemory memory, S7Address addr, S7DataType type, int stringLength, bool s7StringHeader, string text)
        {
            Write(memory, addr, type, stringLength, s7StringHeader, text, stringEncoding);
        }

        public static void Write(PlcMemory memory, S7Address addr, S7DataType type, int stringLength, bool s7StringHeader, string text, Encoding enc)
        {
            switch (type)
            {
                case S7DataType.Bool:
                    // Only 1 or TRUE, in any letter case, sets the bit; every other text, null
                    // included, clears it.
                    memory.WriteBit(addr.Area, addr.DbNumber, addr.BitAddress, ParseBool(text));
                    break;
                case S7DataType.Byte:
                    {
                        // Out-of-range text is clamped rather than rejected, e.g. 300 stores 255
                        // and -5 stores 0.
                        long v = ParseLong(text, 0, 255);
                        memory.WriteBytes(addr.Area, addr.DbNumber, addr.ByteOffset, new byte[] { (byte)v });
                        break;
                    }
                case S7DataType.Word:
                    {
                        long v = ParseLong(text, 0, 65535);
                        byte[] b = new byte[2];
                        WriteU16(b, 0, (int)v);
                        memory.WriteBytes(addr.Area, addr.DbNumber, addr.ByteOffset, b);
                        break;
                    }
                case S7DataType.Int:
                    {
                        long v = ParseLong(text, -32768, 32767);
                        byte[] b = new byte[2];
                        // The ushort cast keeps the two's-complement bits, e.g. -2 becomes 65534
                        // and is stored as FF FE.
                        WriteU16(b, 0, (ushort)v);
                        memory.WriteBytes(addr.Area, addr.DbNumber, addr.ByteOffset, b);
                        break;
                    }
                case S7DataType.DWord:
                    {
                        long v = ParseLong(text, 0, uint.MaxValue);
                        byte[] b = new byte[4];
                        WriteU32(b, 0, (uint)v);
                        memory.WriteBytes(addr.Area, addr.DbNumber, addr.ByteOffset, b);
                        break;
                    }
                case S7DataType.DInt:
                    {
                        long v = ParseLong(text, int.MinValue, int.MaxValue);
                        byte[] b = new byte[4];
                        // The int cast is exact after clamping, and the uint cast then keeps the
                        // bit pattern, e.g. -1 is stored as FF FF FF FF.
                        WriteU32(b, 0, (uint)((int)v));
                        memory.WriteBytes(addr.Area, addr.DbNumber, addr.ByteOffset, b);
                        break;
                    }
                case S7DataType.Real:
                    {
                        // The text must be a number in invariant format with a dot decimal; null
                        // or non-numeric text throws here instead of being clamped as it would be
                        // for the integer types.
                        double f = double.Parse(text.Trim(), Inv);
                        byte[] b = new byte[4];
                        // Narrowing to float turns doubles beyond the float range into infinity,
                        // which Read later shows as 0; GetBytes gives machine order, so
                        // little-endian hosts reverse it to big-endian.
                        Buffer.BlockCopy(BitConverter.GetBytes((float)f), 0, b, 0, 4);
                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(b);
                        }
                        memory.WriteBytes(addr.Area, addr.DbNumber, addr.ByteOffset, b);
                        break;
                    }
                case S7DataType.LReal:
                    {
                        double f = double.Parse(text.Trim(), Inv);
                        byte[] b = new byte[8];
                        Buffer.BlockCopy(BitConverter.GetBytes(f), 0, b, 0, 8);
                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(b);
                        }
                        memory.WriteBytes(addr.Area, addr.DbNumber, addr.ByteOffset, b);
                        break;
                    }
                case S7DataType.String:
                    {
                        int total = stringLength + (s7StringHeader ? 2 : 0);
                        byte[] buf = new byte[total];
                        if (s7StringHeader)
                        {
                            // Byte 0 holds the declared capacity capped at 254, while the buffer
                            // still spans stringLength + 2 bytes, so a length of 300 writes 302
                            // bytes with 254 in byte 0.
                            buf[0] = (byte)Math.Min(stringLength, 254); // S7 STRING 最大长度头字节
                        }
                        string str = (text != null) ? text : string.Empty;
                        if (str.Length > stringLength)
                        {
                            // Truncation here counts characters; the byte limit below applies
                            // after encoding.
                            str = str.Substring(0, stringLength);
                        }
                        byte[] src;
                        try
                        {
                            src = enc.GetBytes(str);
                        }
                        catch
                        {
                            // If the encoding throws, each character below 256 is stored as its
                            // own code and anything else as '?'.
                            src = new byte[str.Length];
                            for (int i = 0; i < str.Length; i++)
                            {
                                char ch = str[i];
                                src[i] = (ch < 256) ? (byte)ch : (byte)'?';
                            }
                        }
                        int offset = s7StringHeader ? 2 : 0;
                        // Limits the copied bytes to stringLength, so multi-byte text can be cut
                        // even when its character count fit: two CJK characters in UTF-8 are 6
                        // bytes, and only 4 are copied when stringLength is 4. Bytes after the
                        // text stay zero, so shorter text overwrites the old field with zero
                        // padding.
                        int count = Math.Min(src.Length, stringLength);
                        Buffer.BlockCopy(src, 0, buf, offset, count);
                        if (s7StringHeader)
                        {
                            // Byte 1 holds the number of bytes actually copied, e.g. 'ABCDEF' with
                            // stringLength 4 and ASCII gives header bytes 4, 4 followed by ABCD.
                            buf[1] = (byte)Math.Min(count, 254);
                        }
                        memory.WriteBytes(addr.Area, addr.DbNumber, addr.ByteOffset, buf);
                        break;
                    }
                default:
                    // Unknown types leave memory untouched.
                    break;
            }
        }

        public static string FormatNumber(S7DataType type, double value)
        {
            switch (type)
            {
                // Any non-zero value is TRUE.
                case S7DataType.Bool: return value != 0 ? "1" : "0";
                // Values are clamped to the type's range, then fractional parts are dropped toward
                // zero, e.g. 12.7 as INT gives 12 and 70000 as WORD gives 65535.
                case S7DataType.Byte: return ((byte)Math.Max(0, Math.Min(255, value))).ToString(Inv);
                case S7DataType.Word: return ((ushort)Math.Max(0, Math.Min(65535, value))).ToString(Inv);
                case S7DataType.Int: return ((short)Math.Max(-32768, Math.Min(32767, value))).ToString(Inv);
                case S7DataType.DWord: return ((uint)Math.Max(0, Math.Min(uint.MaxValue, value))).ToString(Inv);
                case S7DataType.DInt: return ((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, value))).ToString(Inv);
                case S7DataType.Real: return value.ToString("R", Inv);
                case S7DataType.LReal: return value.ToString("R", Inv);
                default: return value.ToString("R", Inv);
            }
        }

        private static bool ParseBool(string s)
        {
            string t = (s != null) ? s.Trim().ToUpperInvariant() : "0";
            return t == "1" || t == "TRUE";
        }

        private static long ParseLong(string s, long min, long max)
        {
            // Empty or blank text stores 0, which lies inside every range the callers pass.
            if (string.IsNullOrWhiteSpace(s))
            {
                return 0L;
            }
            string t = s.Trim();
            long v;
            // Integer parsing comes first to keep full 64-bit precision; other text goes through
            // double, is clamped before the cast and truncated, e.g. "12.9" gives 12, "1e3" gives
            // 1000 and "1e30" the maximum. Text that is no number throws FormatException.
            if (!TryParseInteger(t, out v))
            {
                v = (long)Math.Max(min, Math.Min(max, double.Parse(t, Inv)));
            }
            // These clamps cover the integer path, e.g. '70000' for WORD becomes 65535; a digit
            // run too long for long fails TryParseInteger and is clamped through the double path
            // instead.
            if (v < min) v = min;
            if (v > max) v = max;
            return v;
        }

        private static ulong ParseULong(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return 0UL;
            }
            string t = s.Trim();
            ulong v;
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                v = Convert.ToUInt64(t.Substring(2), 16);
            }
            else
            {
                v = Convert.ToUInt64(t, 10);
            }
            return v;
        }

        private static bool TryParseInteger(string s, out long value)
        {
            // A leading dot returns 0 at once, so '.5' stores 0. A signed value such as '-12' is
            // parsed with the invariant culture, while '-1.5' fails here and is truncated to -1 in
            // ParseLong.
            if (s.Length == 0 || s[0] == '.' || s[0] == '+' || s[0] == '-')
            {
                if (s.Length > 0 && s[0] == '.')
                {
                    value = 0L;
                    return true;
                }
                return long.TryParse(s, NumberStyles.Integer, Inv, out value);
            }
            if (char.IsDigit(s[0]))
            {
                // Text starting with a digit is parsed with the current culture. Text starting
                // with any other character, such as 'abc', returns false, and double.Parse in
                // ParseLong then throws FormatException.
                return long.TryParse(s, out value);
            }
            value = 0L;
            return false;
        }

        private static string DecodeString(byte[] buf, bool s7StringHeader, Encoding enc)
        {
            if (buf == null || buf.Length == 0)
            {
                return string.Empty;
            }
            if (!s7StringHeader)
            {
                // Without a header the text ends at the first zero byte or at the end of the
                // field.
                int end = Array.IndexOf(buf, (byte)0);
                if (end < 0)
                {
                    end = buf.Length;
                }
                return enc.GetString(buf, 0, end);
            }
            if (buf.Length < 2)
            {
                return string.Empty;
            }
            // Byte 1 is the current length. It is bounded by the bytes actually read, and the text
            // also stops at an earlier zero byte: header 10, 3 with body ABC gives ABC, and a
            // current length of 200 in a 12-byte buffer yields at most 10 bytes.
            int curLen = buf[1];
            byte[] body = new byte[Math.Min(curLen, buf.Length - 2)];
            Buffer.BlockCopy(buf, 2, body, 0, body.Length);
            int realEnd = Array.IndexOf(body, (byte)0);
            if (realEnd < 0)
            {
                realEnd = body.Length;
            }
            return enc.GetString(body, 0, realEnd);
        }

        private static int ReadU16(byte[] b, int o)
        {
            // Big-endian: the first byte is the high byte, e.g. 01 02 gives 258.
            return (b[o] << 8) | b[o + 1];
        }

        private static int ReadU32(byte[] b, int o)
        {
            // The first byte shifted by 24 can set the sign bit, so values above int.MaxValue come
            // out negative; callers cast to uint where they need the unsigned value.
            return (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
        }

        private static void WriteU16(byte[] b, int o, int v)
        {
            // Only the low 16 bits of v are kept, high byte first.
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
            // Copies into a scratch array before reversing, so the caller's buffer keeps its
            // big-endian order.
            byte[] t = new byte[4];
            Buffer.BlockCopy(b, o, t, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(t);
            }
            return BitConverter.ToSingle(t, 0);
        }

        private static double ToDouble(byte[] b, int o)
        {
            byte[] t = new byte[8];
            Buffer.BlockCopy(b, o, t, 0, 8);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(t);
            }
            return BitConverter.ToDouble(t, 0);
        }
    }
}
