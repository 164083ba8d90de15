/*
 * Lists the PLC data types with their display names, byte sizes, numeric flag and default sample
 * text. S7ValueCodec switches on the same enum to decide how many bytes to read or write and how
 * to convert them.
 */
using System;

namespace zenrelin.S7Simulator
{
    /// <summary>PLC 基本数据类型（名称对齐西门子 / 信捷 KV 习惯）</summary>
    public enum S7DataType
    {
        Bool,     // BOOL  1 位
        Byte,     // BYTE  8 位无符号
        Word,     // WORD  16 位无符号
        Int,      // INT   16 位有符号
        DWord,    // DWORD 32 位无符号
        DInt,     // DINT  32 位有符号
        Real,     // REAL  32 位浮点
        LReal,    // LREAL 64 位浮点
        String    // STRING 字符串
    }

    /// <summary>数据类型显示名与字节大小</summary>
    public static class S7DataTypes
    {
        /// <summary>
        /// Ordered like the S7DataType members, so Names[(int)type] gives the same text as
        /// Name(type) for every declared member.
        /// </summary>
        public static readonly string[] Names =
        {
            "BOOL", "BYTE", "WORD", "INT", "DWORD", "DINT", "REAL", "LREAL", "STRING"
        };

        public static string Name(S7DataType type)
        {
            switch (type)
            {
                case S7DataType.Bool: return "BOOL";
                case S7DataType.Byte: return "BYTE";
                case S7DataType.Word: return "WORD";
                case S7DataType.Int: return "INT";
                case S7DataType.DWord: return "DWORD";
                case S7DataType.DInt: return "DINT";
                case S7DataType.Real: return "REAL";
                case S7DataType.LReal: return "LREAL";
                case S7DataType.String: return "STRING";
                // Values outside the enum fall back to BYTE, matching the default branches of
                // ByteCount (1 byte) and SampleValue ("0").
                default: return "BYTE";
            }
        }

        /// <summary>返回该类型占用字节数；STRING 类型返回 stringLength</summary>
        public static int ByteCount(S7DataType type, int stringLength)
        {
            switch (type)
            {
                // BOOL counts as one whole byte even though it addresses a single bit.
                case S7DataType.Bool: return 1;
                case S7DataType.Byte: return 1;
                case S7DataType.Word: return 2;
                case S7DataType.Int: return 2;
                case S7DataType.DWord: return 4;
                case S7DataType.DInt: return 4;
                case S7DataType.Real: return 4;
                case S7DataType.LReal: return 8;
                // This is the text field only: when S7ValueCodec uses the S7 string header it
                // reads and writes stringLength + 2 bytes, e.g. 10 becomes 12.
                case S7DataType.String: return stringLength;
                default: return 1;
            }
        }

        /// <summary>
        /// Bool and String are the only members left out.
        /// </summary>
        public static bool IsNumeric(S7DataType type)
        {
            return type == S7DataType.Byte || type == S7DataType.Word || type == S7DataType.Int
                || type == S7DataType.DWord || type == S7DataType.DInt || type == S7DataType.Real
                || type == S7DataType.LReal;
        }

        public static string SampleValue(S7DataType type)
        {
            switch (type)
            {
                case S7DataType.Bool: return "0";
                case S7DataType.Byte: return "0";
                case S7DataType.Word: return "0";
                case S7DataType.Int: return "0";
                case S7DataType.DWord: return "0";
                case S7DataType.DInt: return "0";
                // Real and LReal use 0.0, and every other numeric type, Bool included, uses 0.
                case S7DataType.Real: return "0.0";
                case S7DataType.LReal: return "0.0";
                case S7DataType.String: return string.Empty;
                default: return "0";
            }
        }
    }
}
