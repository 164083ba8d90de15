/*
 * Maps the simulator's own variable types to S7 data sizes and back, and turns values held as
 * double into display text and back. Name builds the label shown for a type, and TryParse inverts
 * it by matching those labels exactly, so the two must change together. Format and Parse use the
 * invariant culture, so the text does not depend on the machine's locale. Display joins the
 * formatted value with the type label.
 */
using System;
using System.Globalization;

namespace zenrelin.S7Simulator
{
    // ---------- 自定义变量数据类型 ----------
    internal static class LogicTypes
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Each type maps to the S7 size of the same width (USINT is Byte, UINT is Word, UDINT is
        /// DWord here). Any unlisted type falls back to Word.
        /// </summary>
        public static S7DataType ToS7(LogicVarType t)
        {
            switch (t)
            {
                case LogicVarType.Bool: return S7DataType.Bool;
                case LogicVarType.Byte: return S7DataType.Byte;
                case LogicVarType.Word: return S7DataType.Word;
                case LogicVarType.DWord: return S7DataType.DWord;
                case LogicVarType.Int: return S7DataType.Int;
                case LogicVarType.DInt: return S7DataType.DInt;
                case LogicVarType.Real: return S7DataType.Real;
                case LogicVarType.LReal: return S7DataType.LReal;
                default: return S7DataType.Word;
            }
        }

        /// <summary>
        /// LReal has no case and falls to the default, so its label is the enum name itself. Any
        /// change to a label here also changes what TryParse accepts.
        /// </summary>
        public static string Name(LogicVarType t)
        {
            switch (t)
            {
                case LogicVarType.Bool: return "BOOL (位)";
                case LogicVarType.Byte: return "BYTE (无符号 8 位 0~255)";
                case LogicVarType.Word: return "WORD (无符号 16 位 0~65535)";
                case LogicVarType.DWord: return "DWORD (无符号 32 位)";
                case LogicVarType.Int: return "INT (有符号 16 位 -32768~32767)";
                case LogicVarType.DInt: return "DINT (有符号 32 位)";
                case LogicVarType.Real: return "REAL (32 位浮点小数)";
                default: return t.ToString();
            }
        }

        /// <summary>
        /// Accepts only a full label exactly as Name returns it, compared ordinally. "BYTE (无符号 8 位
        /// 0~255)" gives Byte, while a bare "BYTE" does not match the Byte label; a failed match
        /// sets Word and returns false.
        /// </summary>
        public static bool TryParse(string text, out LogicVarType t)
        {
            foreach (LogicVarType v in Enum.GetValues(typeof(LogicVarType)))
            {
                if (string.Equals(Name(v), text, StringComparison.Ordinal))
                {
                    t = v;
                    return true;
                }
            }
            t = LogicVarType.Word;
            return false;
        }

        /// <summary>
        /// Reverses ToS7 for the sizes listed. S7DataType.Word and any other size give Word, so
        /// ToS7(Infer(s)) returns s only for these sizes and Word.
        /// </summary>
        public static LogicVarType Infer(S7DataType size)
        {
            if (size == S7DataType.Bool) return LogicVarType.Bool;
            if (size == S7DataType.Byte) return LogicVarType.Byte;
            if (size == S7DataType.Int) return LogicVarType.Int;
            if (size == S7DataType.DInt) return LogicVarType.DInt;
            if (size == S7DataType.Real) return LogicVarType.Real;
            if (size == S7DataType.LReal) return LogicVarType.LReal;
            if (size == S7DataType.DWord) return LogicVarType.DWord;
            return LogicVarType.Word;
        }

        /// <summary>
        /// Joins area, DB number, byte offset and bit index with colons, so two addresses share a
        /// key only when all four parts print the same.
        /// </summary>
        public static string Key(S7Address a)
        {
            return a.Area + ":" + a.DbNumber + ":" + a.ByteOffset + ":" + a.BitIndex;
        }

        /// <summary>
        /// Unsigned types are clamped to their range, with in-range values rounded half away from
        /// zero. Example: Byte 300 gives "255" and Byte 2.5 gives "3".
        /// </summary>
        public static string Format(LogicVarType t, double v)
        {
            switch (t)
            {
                // Any non-zero value counts as TRUE, so 0.5 prints TRUE.
                case LogicVarType.Bool: return (v != 0 ? "TRUE" : "FALSE");
                // The "R" format keeps enough digits for the text to parse back to the same
                // double.
                case LogicVarType.Real: return v.ToString("R", Inv);
                case LogicVarType.Byte: return ((byte)Clamp(v, 0, 255)).ToString(Inv);
                // Int and DInt are neither clamped nor rounded; the cast truncates toward zero, so
                // -2.7 gives "-2".
                case LogicVarType.Int: return ((short)v).ToString(Inv);
                case LogicVarType.Word: return ((ushort)Clamp(v, 0, 65535)).ToString(Inv);
                case LogicVarType.DInt: return ((int)v).ToString(Inv);
                case LogicVarType.DWord: return ((uint)Clamp(v, 0, 4294967295d)).ToString(Inv);
                default: return v.ToString("R", Inv);
            }
        }

        /// <summary>
        /// A value outside the range returns the bound unchanged, and only in-range values are
        /// rounded. So -0.4 gives 0 through the lower-bound check, and 254.5 rounds to 255.
        /// </summary>
        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return Math.Round(v, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// A '.', 'e' or 'E' anywhere in the text selects double parsing. Anything else must be a
        /// whole number for long.Parse, so "12" gives 12, "1e3" gives 1000, and "0x10" or "12,5"
        /// throws FormatException. Integers beyond 2^53 lose precision when the long widens to
        /// double.
        /// </summary>
        public static double Parse(string text)
        {
            bool isFloat = text.IndexOf('.') >= 0 || text.IndexOf('e') >= 0 || text.IndexOf('E') >= 0;
            if (isFloat) return double.Parse(text, Inv);
            return long.Parse(text, Inv);
        }

        /// <summary>
        /// Example: Byte with 300 gives "255", then two spaces, then the Byte label.
        /// </summary>
        public static string Display(LogicVarType t, double v)
        {
            return Format(t, v) + "  " + Name(t);
        }
    }
}
