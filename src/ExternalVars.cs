using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace zenrelin.S7Simulator
{
    /// <summary>赋值引用解析（仿真器 External 变量）。</summary>
    internal static class ExternalVars
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<LogicVar> FromWatchItems(List<WatchItem> items)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsValidIdent(string name)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LogicVar Find(List<LogicVar> vars, string token)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsAbsoluteAddress(string token)
        {
            return true;
        }

        /// <summary>
        /// Parses DB&lt;number&gt;.&lt;type&gt;.&lt;byte&gt;[.&lt;bit&gt;] or an
        /// M/I/Q&lt;byte&gt;.&lt;bit&gt; address from a trimmed token. On failure addr stays null
        /// and error holds a message. Null or whitespace input reports the empty-target message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryParseAbsolute(string token, out S7Address addr, out string error)
        {
            addr = null;
            error = null;
            if (!(string.IsNullOrWhiteSpace(token)))
            {
                token = token.Trim();
                checked
                {
                    string text;
                    int num;
                    if (token.Length >= 5)
                    {
                        if (char.IsLetter(token[0]))
                        {
                            // A token that begins with DB never falls through to the M/I/Q check.
                            // A malformed DB address returns its own DB-specific error.
                            if (token.StartsWith("DB", StringComparison.OrdinalIgnoreCase))
                            {
                                text = token.Substring(2);
                                num = text.IndexOf('.');
                                // A dot is required, with at least one character on each side. For
                                // example, "DB.INT.0" and "DB1." are both rejected here.
                                if (num <= 0 || num >= text.Length - 1)
                                {
                                    error = "DB 地址需写成 DB<编号>.<类型>.<偏移>，如 DB1.INT.0。";
                                    return false;
                                }

                                string s = text.Substring(0, num);
                                string text4 = text.Substring(num + 1);
                                if (!int.TryParse(s, out var result))
                                {
                                    error = "无效的 DB 编号: " + s;
                                    return false;
                                }

                                // Split always yields at least one element, so parts[0] exists
                                // even when the type text is empty.
                                string[] parts = text4.Split('.');
                                if (!S7Address.IsKnownType(parts[0]))
                                {
                                    error = "不支持的数据类型: " + parts[0];
                                    return false;
                                }

                                // The byte offset is mandatory. For "DB1.INT" the error quotes the
                                // whole remainder "INT", because there is no offset segment.
                                if (parts.Length < 2 || !int.TryParse(parts[1], out var result2) || result2 < 0)
                                {
                                    error = "无效的字节偏移: " + (parts.Length < 2 ? text4 : parts[1]);
                                    return false;
                                }

                                int? bit = null;
                                // The optional bit must be 0..7, and any further segments are
                                // ignored. For example, "DB1.BOOL.2.3" gives byte 2, bit 3.
                                if (parts.Length >= 3)
                                {
                                    if (!int.TryParse(parts[2], out var result3) || result3 < 0 || result3 > 7)
                                    {
                                        error = "无效的位号: " + parts[2];
                                        return false;
                                    }

                                    bit = result3;
                                }

                                // The type text is passed on exactly as written, so its original
                                // case is kept.
                                addr = new S7Address(parts[0], result, result2, bit, S7Address.AreaName.DataBlock, 1);
                                return true;
                            }
                        }
                    }

                    // The area form needs at least an area letter, a dot and a bit digit. Shorter
                    // tokens go straight to the unrecognised-target error.
                    if (token.Length >= 3)
                    {
                        if (char.IsLetter(token[0]))
                        {
                            // The area letter is case-insensitive, so "q2.0" means the same as
                            // "Q2.0".
                            char areaChar = char.ToUpperInvariant(token[0]);
                            if (areaChar == 'M' || areaChar == 'I' || areaChar == 'Q')
                            {
                                string[] array = token.Split('.');
                                // Exactly one dot is accepted, so the bit is required. "M0" and
                                // "M0.0.1" both end in the generic error.
                                if (array.Length == 2)
                                {
                                    S7Address.AreaName area;
                                    switch (areaChar)
                                    {
                                        case 'M':
                                            area = S7Address.AreaName.Memory;
                                            break;
                                        case 'I':
                                            area = S7Address.AreaName.Input;
                                            break;
                                        default:
                                            area = S7Address.AreaName.Output;
                                            break;
                                    }

                                    // Substring(1) drops the area letter. "M" followed by a
                                    // non-number, as in "MW10.0", fails to parse.
                                    if (int.TryParse(array[0].Substring(1), out var byteOffset) && byteOffset >= 0
                                        && int.TryParse(array[1], out var bitOffset) && bitOffset >= 0 && bitOffset <= 7)
                                    {
                                        // Area addresses are always BOOL with block number 0. For
                                        // example, "Q2.5" gives Output, byte 2, bit 5.
                                        addr = new S7Address("BOOL", 0, byteOffset, bitOffset, area, 1);
                                        return true;
                                    }
                                }
                            }
                        }
                    }

                    // Reached by any token that matched neither form. The message lists the
                    // accepted alternatives.
                    error = "无法识别的取值目标: \"" + token + "\"。请先创建本地变量，或改用外部数据项，或写绝对地址（如 M0.0、I1.0、Q2.0、DB1.INT.0）。";
                    return false;
                }
            }

            error = "空的取值目标。";
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LogicVar ResolveStrict(List<LogicVar> vars, string token)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LogicVar Resolve(string token, List<LogicVar> external, Dictionary<string, LogicVar> byKey, LogicProgram program)
        {
            return null;
        }
    }
}
