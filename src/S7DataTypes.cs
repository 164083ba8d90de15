/*
 * Describes the supported S7 data types. It gives each type's display name, the bytes it occupies
 * in controller memory, whether it is numeric and a default input value, all looked up by the
 * S7DataType enum.
 */
using System;

namespace zenrelin.S7Simulator
{
    public static class S7DataTypes
    {
        public static readonly string[] Names =
        {
            "BOOL", "BYTE", "SBYTE", "WORD", "INT", "DWORD", "DINT",
            "REAL", "LREAL", "CHAR", "STRING", "HEX", "WSTRING"
        };

        public static string Name(S7DataType type)
        {
            // The lookup indexes by the enum's integer value, so Names must list the types in the
            // same order as the S7DataType declaration.
            return Names[(int)type];
        }

        // 激活所需的字节数
        // 对 STRING/WSTRING,字符串自身占用 2 + stringLength 字节(返回此值)
        public static int ByteCount(S7DataType type, int stringLength)
        {
            switch (type)
            {
                case S7DataType.Bool: return 0;   // BOOL 需位地址,激活层单独处理
                case S7DataType.Byte:
                case S7DataType.Char: return 1;
                case S7DataType.Word:
                case S7DataType.Int: return 2;
                case S7DataType.DWord:
                case S7DataType.DInt:
                case S7DataType.Real: return 4;
                case S7DataType.LReal: return 8;
                // Example: a STRING with stringLength 10 occupies 12 bytes.
                case S7DataType.String: return 2 + stringLength;
                // A WSTRING has four header bytes plus two per character, so stringLength 10 gives
                // 24 bytes.
                case S7DataType.WString: return 4 + stringLength * 2;
                default: return 1;
            }
        }

        public static bool IsNumeric(S7DataType type)
        {
            return type != S7DataType.String && type != S7DataType.WString;
        }

        public static string SampleValue(S7DataType type)
        {
            switch (type)
            {
                case S7DataType.Bool: return "0";
                case S7DataType.Char: return "A";
                case S7DataType.String:
                case S7DataType.WString: return "Hello";
                default: return "0";
            }
        }
    }
}
