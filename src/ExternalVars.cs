/*
 * Turns the texts written as assignment targets into logic variables for the simulator.
 * FromWatchItems builds the external list from watch rows, Find matches names, and
 * TryParseAbsolute reads DB<number>.<type>.<offset>[.<bit>] or I/Q/M <byte>.<bit> addresses,
 * giving an error text on failure. ResolveStrict and Resolve try a name first, then make a
 * variable from an address through Absolute, which takes its type from TryType. Resolve also
 * shares one variable per address key through the caller's byKey dictionary.
 */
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
            // Null gives an empty list; rows whose address does not parse are left out.
            var list = new List<LogicVar>();
            if (items != null)
                foreach (var w in items)
                {
                    var v = LogicVar.From(w);
                    if (v != null) list.Add(v);
                }
            return list;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsValidIdent(string name)
        {
            // A letter or '_' first, then letters, digits or '_'.
            if (string.IsNullOrEmpty(name) || !(char.IsLetter(name[0]) || name[0] == '_')) return false;
            // The loop rechecks the first character, which has already passed: "_x1" and "温度"
            // pass, "1x" fails the first test and "a-b" fails on the '-'.
            foreach (char c in name)
                if (!char.IsLetterOrDigit(c) && c != '_') return false;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LogicVar Find(List<LogicVar> vars, string token)
        {
            // By name, ignoring case; the first match wins.
            if (vars == null || token == null) return null;
            // Only the token is trimmed, so " M0.0 " matches a var named "M0.0", but a name stored
            // with spaces never matches.
            token = token.Trim();
            foreach (var v in vars)
                if (string.Equals(v.Name, token, StringComparison.OrdinalIgnoreCase)) return v;
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsAbsoluteAddress(string token)
        {
            // Accepts exactly what TryParseAbsolute accepts and throws away its address and error.
            return TryParseAbsolute(token, out _, out _);
        }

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
                    int dot;
                    // A shorter token that starts with "DB" falls through to the I/Q/M test, which
                    // rejects a leading 'D', so it ends in the unrecognised-target error.
                    if (token.Length >= 5)
                    {
                        if (char.IsLetter(token[0]))
                        {
                            if (token.StartsWith("DB", StringComparison.OrdinalIgnoreCase))
                            {
                                // For "DB1.INT.0", text is "1.INT.0" and the first dot is at 1, so
                                // s = "1" and rest = "INT.0". A dot first ("DB.INT.0") or last
                                // ("DB1.") is rejected.
                                text = token.Substring(2);
                                dot = text.IndexOf('.');
                                if (dot <= 0 || dot >= text.Length - 1)
                                {
                                    error = "DB 地址需写成 DB<编号>.<类型>.<偏移>，如 DB1.INT.0。";
                                    return false;
                                }

                                string s = text.Substring(0, dot);
                                string rest = text.Substring(dot + 1);
                                if (!int.TryParse(s, out var dbNumber))
                                {
                                    error = "无效的 DB 编号: " + s;
                                    return false;
                                }

                                // "INT.0" splits into ["INT", "0"]. An empty type, as in "DB1..0",
                                // fails TryType.
                                string[] parts = rest.Split('.');
                                if (!TryType(parts[0], out _))
                                {
                                    error = "不支持的数据类型: " + parts[0];
                                    return false;
                                }

                                if (parts.Length < 2 || !int.TryParse(parts[1], out var offset) || offset < 0)
                                {
                                    error = "无效的字节偏移: " + (parts.Length < 2 ? rest : parts[1]);
                                    return false;
                                }

                                // With no third part the bit index becomes 0, so "DB1.INT.4" and
                                // "DB1.INT.4.0" give the same area, byte and bit.
                                int? bit = null;
                                if (parts.Length >= 3)
                                {
                                    if (!int.TryParse(parts[2], out var bitNo) || bitNo < 0 || bitNo > 7)
                                    {
                                        error = "无效的位号: " + parts[2];
                                        return false;
                                    }

                                    bit = bitNo;
                                }

                                // The type text stays in Raw exactly as written, so its original
                                // case is kept.
                                addr = new S7Address { Area = PlcMemory.AreaDB, DbNumber = dbNumber, ByteOffset = offset, BitIndex = bit ?? 0, Raw = token };
                                return true;
                            }
                        }
                    }

                    if (token.Length >= 3)
                    {
                        if (char.IsLetter(token[0]))
                        {
                            // Upper-casing the letter lets "q2.0" parse as area Q.
                            char areaChar = char.ToUpperInvariant(token[0]);
                            if (areaChar == 'M' || areaChar == 'I' || areaChar == 'Q')
                            {
                                // Exactly one dot is needed: "M10.3" gives ["M10", "3"], which is
                                // area M, byte 10, bit 3. "M10" and "M10.3.1" fall to the error
                                // below.
                                string[] array = token.Split('.');
                                if (array.Length == 2)
                                {
                                    byte area;
                                    switch (areaChar)
                                    {
                                        case 'M':
                                            area = PlcMemory.AreaM;
                                            break;
                                        case 'I':
                                            area = PlcMemory.AreaI;
                                            break;
                                        default:
                                            area = PlcMemory.AreaQ;
                                            break;
                                    }

                                    // The byte number is the text after the area letter, so "I.0"
                                    // fails on an empty byte part. A bit above 7, as in "M0.8",
                                    // also fails.
                                    if (int.TryParse(array[0].Substring(1), out var byteOffset) && byteOffset >= 0
                                        && int.TryParse(array[1], out var bitOffset) && bitOffset >= 0 && bitOffset <= 7)
                                    {
                                        addr = new S7Address { Area = area, ByteOffset = byteOffset, BitIndex = bitOffset, Raw = token };
                                        return true;
                                    }
                                }
                            }
                        }
                    }

                    // Every non-empty token that fits neither form reaches this point, including
                    // badly shaped I/Q/M addresses that have no error of their own.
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
            // A name in vars, else an absolute address (the var at that address when vars holds
            // one); null when neither.
            var v = Find(vars, token);
            if (v != null) return v;
            v = Absolute(token);
            if (v == null || vars == null) return v;
            // Matching by Key returns a var whose name is spelled differently from the address
            // when both give the same Key. Otherwise the new var is returned but is not added to
            // vars.
            return vars.Find(x => x.Key == v.Key) ?? v;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LogicVar Resolve(string token, List<LogicVar> external, Dictionary<string, LogicVar> byKey, LogicProgram program)
        {
            // Order as the unrecognised-target message says: a local (program) variable, an
            // external item, then an absolute address. One address gives one variable: byKey
            // holds it, and a new one joins the program's variables so its keys are reported.
            var v = Find(program?.Vars, token) ?? Find(external, token);
            if (v != null) return v;
            v = Absolute(token);
            if (v == null) return null;
            LogicVar known;
            // byKey must be non-null once a token gets this far. Names found above return before
            // byKey is used.
            if (byKey.TryGetValue(v.Key, out known)) return known;
            byKey[v.Key] = v;
            // If program or its Vars is null, the new var exists only in byKey. With a list
            // present, a later call with the same text is matched by name above.
            program?.Vars?.Add(v);
            return v;
        }

        /// <summary>绝对地址作逻辑变量：I/Q/M 为 BOOL，DB 取地址里写的类型。</summary>
        static LogicVar Absolute(string token)
        {
            if (!TryParseAbsolute(token, out var a, out _)) return null;
            LogicVarType t = LogicVarType.Bool;
            // The type word is index 1 of Raw split on '.', for example "INT" from "DB1.INT.0".
            // Parsing has already accepted that word, so t is set here.
            if (a.Area == PlcMemory.AreaDB) TryType(a.Raw.Split('.')[1], out t);
            // Name is the trimmed address text, so Find can later match it by name.
            return new LogicVar { Name = a.Raw, Address = a, Type = t, Key = LogicTypes.Key(a) };
        }

        /// <summary>DB 地址的类型词（BOOL、BYTE、WORD、DWORD、INT、DINT、REAL、LREAL，不分大小写）。</summary>
        static bool TryType(string text, out LogicVarType t)
        {
            // Enum.TryParse also accepts numeric text such as "3", and the letter test rejects it.
            // Empty text fails Enum.TryParse before text[0] is read.
            return Enum.TryParse(text, true, out t) && char.IsLetter(text[0]);
        }
    }
}
