/*
 * Compiles the SCL/ST text of one block into a statement tree of BlockStmt, IfStmt and AssignStmt
 * over LogicVar variables. Compile seeds a fresh instance with the caller's external variables and
 * constants, Lex turns the whole text into a Tok list that ends in an Eof token, and Run parses
 * that list by recursive descent with a shared cursor (_pos, read through Cur, Is, Eat and Next).
 * Each name is bound once in _byName, so every reference to it shares one LogicVar; FindOrCreate
 * appends newly made variables to _locals, which Compile hands back. Syntax problems are added to
 * _errors with their line, and the parser skips ahead to a ';' or a stop word and carries on. CASE
 * is lowered to a chain of IfStmt, while function calls and string literals compile to nothing or
 * to 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace zenrelin.S7Simulator;

/// <summary>
/// ST 文本 → LogicRuntime 中间表示（纯中文文本解析，无第三方库）。
///
/// 支持语法（覆盖 S7 SCL 日常控制算法）：
/// - 声明：VAR_TEMP / VAR_INPUT / AUTHOR 声明块，BOOL/INT/DINT/REAL/TIME/STRING[n] 等基本类型
/// - 语句：赋值 :=、IF/ELSIF/ELSE/END_IF、CASE/OF/ELSE/END_CASE
/// - 字面量：TRUE/FALSE、整数、实数、T#...（毫秒）、S5T#...、D#、STRING 单双引号
/// - 常量：外部 CONST 块（编译前拼接）
/// </summary>
internal sealed class SclXmlCompiler
{
    private readonly string _src;
    private readonly string _blockName;
    private readonly List<LogicVar> _locals;   // VAR_TEMP：块独有（持久）
    private readonly List<LogicVar> _external; // 外部提供：FB 实例变量 + GLOBAL_DB（共享）
    /// <summary>
    /// Case-insensitive map from a name to the one LogicVar all its references share; Compile fills
    /// it with externals first, so when two externals have the same name the first one wins.
    /// </summary>
    private readonly Dictionary<string, LogicVar> _byName;
    /// <summary>
    /// Named values from the caller and from the CONST block; ParsePrimary reads them as ConstExpr,
    /// so they never turn into variables.
    /// </summary>
    private readonly Dictionary<string, double> _constants;
    private readonly HashSet<string> _declared; // 已经显式声明过的变量名（VAR_INPUT/VAR/VAR_TEMP）
    /// <summary>
    /// Messages collected during parsing, each one prefixed with its line by Error; nothing here is
    /// thrown.
    /// </summary>
    private readonly List<string> _errors;

    private List<Tok> _toks;
    /// <summary>
    /// Index into _toks of the current token; the parse methods move it forward only through Next
    /// and Eat.
    /// </summary>
    private int _pos;

    // 关键字集合
    private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "IF", "THEN", "ELSIF", "ELSE", "END_IF",
        "CASE", "OF", "END_CASE", "SET_DID", "SET_IID",
        "AND", "OR", "NOT", "XOR", "MOD", "DIV",
        "TRUE", "FALSE",
    };

    // 类型前缀关键字（时间/日期/字符类字面量）
    private static readonly HashSet<string> TypePrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "T#", "TIME#", "S5T#", "S5TIME#", "D#", "DATE#",
        "DT#", "TOD#", "TIME_OF_DAY#", "W#", "B#", "DW#",
        "CHAR", "BYTE", "WORD", "DWORD", "INT", "DINT", "LINT",
        "SINT", "REAL", "LREAL", "UINT", "UDINT", "ULINT", "BOOL",
        "BIT", "TMR", "TIMER", "CTR", "COUNTER", "STD", "DB",
        "LOW", "HIGH", "SIMPLE",
    };

    private SclXmlCompiler(string src, string blockName)
    {
        // Every map and set below ignores case, so "Motor" and "MOTOR" bind to the same variable
        // and the same constant.
        _src = src;
        _blockName = blockName;
        _locals = new List<LogicVar>();
        _external = new List<LogicVar>();
        _byName = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
        _constants = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        _declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _errors = new List<string>();
    }

    /// <summary>编译 ST 源码 → BlockStmt。</summary>
    public static BlockStmt Compile(string src, string blockName,
                                    IEnumerable<KeyValuePair<string, string>> constants,
                                    out List<string> errors, out List<LogicVar> locals)
    {
        // Passes no external variables, so no name can be bound to an external LogicVar.
        return Compile(src, blockName, constants, null, out errors, out locals);
    }

    public static BlockStmt Compile(string src, string blockName,
                                    IEnumerable<KeyValuePair<string, string>> constants,
                                    out List<string> errors)
    {
        // Same as the overload above, but the locals list is thrown away.
        return Compile(src, blockName, constants, null, out errors, out _);
    }

    /// <summary>扩展入口：external 提供 FB 实例变量 / GLOBAL_DB 等共享变量，当遇到未声明的变量名时自动使用。</summary>
    public static BlockStmt Compile(string src, string blockName,
                                    IEnumerable<KeyValuePair<string, string>> constants,
                                    List<LogicVar> external,
                                    out List<string> errors,
                                    out List<LogicVar> locals)
    {
        var c = new SclXmlCompiler(src, blockName);
        if (external != null)
        {
            // Every external goes into _external, but only the first one with a given name is
            // bound in _byName.
            foreach (var v in external)
            {
                c._external.Add(v);
                if (!c._byName.ContainsKey(v.Name))
                    c._byName[v.Name] = v;
            }
        }
        if (constants != null)
        {
            foreach (var kv in constants)
            {
                // Among the caller's constants the first value for a name wins, and a value
                // TryParseNumber cannot read is dropped without an error.
                if (c._constants.ContainsKey(kv.Key)) continue;
                double v;
                if (TryParseNumber(kv.Value.Trim(), out v))
                    c._constants[kv.Key] = v;
            }
        }

        // Lex has to run before Run, because Run reads _toks through Cur.
        c.Lex();
        var body = c.Run();

        // Locals hold the declared and undeclared names in creation order, with the address
        // variables the text uses among them as they are met.
        locals = c._locals;
        // The errors list is never null; on a clean compile it is simply empty.
        errors = c._errors;
        return body;
    }

    // ==================== 词法分析 ====================

    private void Lex()
    {
        // Single pass over the text. A string token takes its Line after the newlines inside it
        // have been counted, so a multi-line string carries its last line.
        _toks = new List<Tok>();
        int i = 0;
        int line = 1;
        string src = _src;

        while (i < src.Length)
        {
            char c = src[i];

            // 换行
            if (c == '\n') { line++; i++; continue; }
            // The '\r' of a "\r\n" pair is dropped, so each line break is counted only once.
            if (c == '\r') { i++; continue; }

            // 空白
            if (char.IsWhiteSpace(c)) { i++; continue; }

            // 注释：(* ... *)
            if (c == '(' && i + 1 < src.Length && src[i + 1] == '*')
            {
                int end = src.IndexOf("*)", i + 2, StringComparison.Ordinal);
                if (end < 0) end = src.Length;
                for (int j = i; j < end; j++) if (src[j] == '\n') line++;
                // With no closing "*)", end is the source length and i moves past the end, which
                // ends the loop.
                i = end + 2;
                continue;
            }

            // 注释：// ... 到行尾
            if (c == '/' && i + 1 < src.Length && src[i + 1] == '/')
            {
                while (i < src.Length && src[i] != '\n') i++;
                continue;
            }

            // 注释：{ C 块注释 }（ST/SCL 中属于损坏代码或遗留注释；作为非空白 token 会中断结构化解析）
            if (c == '{')
            {
                int end = src.IndexOf('}', i + 1);
                // With no closing '}', end is the last index, and the inclusive loop below counts
                // newlines up to the final character.
                if (end < 0) end = src.Length - 1;
                for (int j = i; j <= end; j++) if (src[j] == '\n') line++;
                i = end + 1;
                continue;
            }

            // 字符串字面量：'...' 或 "..."
            if (c == '\'' || c == '"')
            {
                // Text holds the content without its quotes, and a doubled quote becomes a single
                // one: 'it''s' gives it's. An unclosed string runs to the end.
                char q = c;
                int j = i + 1;
                var sb = new StringBuilder();
                while (j < src.Length)
                {
                    char ch = src[j];
                    if (ch == q)
                    {
                        if (j + 1 < src.Length && src[j + 1] == q)
                        {
                            sb.Append(q);
                            j += 2;
                            continue;
                        }
                        break;
                    }
                    if (ch == '\n') line++;
                    sb.Append(ch);
                    j++;
                }
                _toks.Add(new Tok { Kind = K.Str, Text = sb.ToString(), Line = line });
                i = j + 1;
                continue;
            }

            // 数字：可能带类型前缀或 T#/S5T#/D# 等
            if (char.IsDigit(c) || (c == '.' && i + 1 < src.Length && char.IsDigit(src[i + 1])))
            {
                // Letters, '#', '.' and '_' are kept, so 16#FF, 2#0101 and 1.5E3 stay one token; a
                // '..' ends it, so the range 1..5 is 1, '..', 5. A sign after the E of a number
                // without '#' is its exponent's, so 1.5E-3 is one token too.
                int j = i;
                while (j < src.Length && (char.IsLetterOrDigit(src[j]) || src[j] == '.' && !(j + 1 < src.Length && src[j + 1] == '.') || src[j] == '#' || src[j] == '_'
                                          || (src[j] == '-' || src[j] == '+') && (src[j - 1] == 'E' || src[j - 1] == 'e') && src.IndexOf('#', i, j - i) < 0))
                    j++;
                string num = src.Substring(i, j - i);
                _toks.Add(new Tok { Kind = K.Num, Text = num, Line = line });
                i = j;
                continue;
            }

            // 标识符 / 关键字（#局部变量、%地址；名字里的点连同后面的字母数字一起读，如 M0.0、Data.Speed）
            if (char.IsLetter(c) || c == '_' || ((c == '#' || c == '%') && i + 1 < src.Length && (char.IsLetter(src[i + 1]) || src[i + 1] == '_')))
            {
                int j = i + 1;
                while (j < src.Length && (char.IsLetterOrDigit(src[j]) || src[j] == '_'
                                          || (src[j] == '.' && j + 1 < src.Length && char.IsLetterOrDigit(src[j + 1]))))
                    j++;
                string word = src.Substring(i, j - i);

                // 类型前缀字面量（T#5s、TIME#1h2m、S5T#2s、INT#5 等）整体作为数字 token
                if (j < src.Length && src[j] == '#' && (IsTypePrefix(word.ToUpperInvariant() + "#") || IsTypePrefix(word.ToUpperInvariant())))
                {
                    j++;
                    while (j < src.Length && (char.IsLetterOrDigit(src[j]) || src[j] == '.' || src[j] == '#' || src[j] == '_'))
                        j++;
                    _toks.Add(new Tok { Kind = K.Num, Text = src.Substring(i, j - i), Line = line });
                    i = j;
                    continue;
                }

                // Only words in this class's small Keywords set become Kw; words such as VAR_TEMP,
                // END_VAR, CONST and REGION become Ident, and the parser still finds them because
                // Is compares Upper.
                if (Keywords.Contains(word))
                {
                    _toks.Add(new Tok { Kind = K.Kw, Text = word, Upper = word.ToUpperInvariant(), Line = line });
                    i = j;
                    continue;
                }

                // GLOBAL DB 地址（类似 db1.dbbxxx 或 Q0.0）交给属性访问处理
                _toks.Add(new Tok { Kind = K.Ident, Text = word, Upper = word.ToUpperInvariant(), Line = line });
                i = j;
                continue;
            }

            // 运算符与标点
            // 双字符运算符
            if (i + 1 < src.Length)
            {
                string two = src.Substring(i, 2);
                // "=<" and "=>" are kept here as tokens; ParseCompare later maps them to "<=" and
                // ">=".
                if (two == ":=" || two == "<=" || two == ">=" || two == "<>" || two == "=<" ||
                    two == "=>" || two == "**" || two == "..")
                {
                    _toks.Add(new Tok { Kind = K.Op, Text = two, Upper = two, Line = line });
                    i += 2;
                    continue;
                }
            }

            // 单字符
            switch (c)
            {
                case '+': case '-': case '*': case '/':
                case '(': case ')': case '[': case ']':
                case ',': case ';': case ':': case '=':
                case '.': case '?':
                case '<': case '>': case '!': case '^':
                case '|':
                    // ';', ',' and '.' become Punc and the others Op; both carry Upper, so Is(";")
                    // matches either kind.
                    _toks.Add(new Tok { Kind = c == ';' || c == ',' || c == '.' ? K.Punc : K.Op, Text = c.ToString(), Upper = c.ToString(), Line = line });
                    i++;
                    continue;
            }

            // 其它字符（全角标点等）
            if (IsHalfWidth(c))
            {
                // Any other ASCII character, such as '#', '&' or '%', becomes a one-character Op.
                _toks.Add(new Tok { Kind = K.Op, Text = c.ToString(), Upper = c.ToString(), Line = line });
            }
            else
            {
                char half = HalfWidthOf(c);
                string text = half != '\0' ? half.ToString() : c.ToString();
                // A full-width character from HalfWidthOf's table is replaced by its ASCII form.
                // ':', '=', '.', the arithmetic signs, brackets and ',' become Op, while a mapped
                // ';', '<' or '>' and any unmapped character become Ident, which Is still matches
                // through Upper.
                K kind = (text == ":" || text == "=" || text == "." || text == "+" || text == "-" || text == "*" ||
                          text == "/" || text == "(" || text == ")" || text == "[" || text == "]" || text == ",")
                    ? K.Op : K.Ident;
                _toks.Add(new Tok { Kind = kind, Text = text, Upper = text, Line = line });
            }
            i++;
        }

        // The Eof sentinel is what Cur returns once _pos runs past the list, so a parser that
        // reads beyond the end keeps seeing Eof and its AtEnd loops stop.
        _toks.Add(new Tok { Kind = K.Eof, Text = "", Line = line });
    }

    /// <summary>
    /// Returns false only when no form matched. Text that begins with a TypePrefixes word returns
    /// true with value 0 even when the rest is not a number (a type word with '#' is read as the
    /// number after it). A leading '-' is removed first and
    /// reapplied at the end, so "-T#1h30m" gives -5400000. "S5T#2s" and "S5TIME#2s" give 2000,
    /// "W#16#FF" 255 and "INT#5" 5.
    /// </summary>
    internal static bool TryParseNumber(string s, out double v)
    {
        s = s.Trim();
        bool neg = s.StartsWith("-");
        if (neg) s = s.Substring(1).TrimStart();

        // 类型前缀：TIME#/T#/B#/W#/DW#/INT#/REAL#
        foreach (var prefix in TypePrefixes)
        {
            if (s.Length > prefix.Length && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // S5T# goes on to its duration branch below; W#, DW# and B# and a type word with '#'
                // (INT#5, REAL#1.5, WORD#16#FF) go on with the number after them (16#FF, 2#0101 or
                // decimal).
                if (prefix == "S5T#") break;
                if (prefix == "W#" || prefix == "DW#" || prefix == "B#") { s = s.Substring(prefix.Length); break; }
                if (s[prefix.Length] == '#') { s = s.Substring(prefix.Length + 1); break; }
                string r = s.Substring(prefix.Length).TrimStart();
                // T-prefixed '#' forms (T#, TIME#, TOD#, TIME_OF_DAY#) and S5TIME# are durations in
                // milliseconds. An unparsable body gives 0 but still returns true.
                if ((prefix.StartsWith("T") || prefix.StartsWith("S5T")) && prefix.EndsWith("#"))
                {
                    double dv;
                    if (TryParseTime(r, out dv))
                        v = dv;
                    else
                        v = 0;
                }
                else if (prefix.StartsWith("D") && prefix.EndsWith("#"))
                {
                    // Only a plain number within the first 15 characters of the body is read;
                    // anything else gives 0 and still returns true.
                    double dv;
                    v = double.TryParse(r.Substring(0, Math.Min(r.Length, 15)), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out dv) ? dv : 0;
                }
                else
                {
                    // This covers a type word followed by something other than '#', such as "BYTE
                    // 7", which gives 7, or "DB1", which gives 1.
                    double dv;
                    v = double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out dv) ? dv : 0;
                }
                v = (neg ? -1 : 1) * v;
                return true;
            }
        }

        // 空格分隔的类型前缀
        {
            int sp = s.IndexOf(' ');
            // Reached only when no TypePrefixes word starts s and the first space is at index 1 to
            // 11; for example "E 5" gives 5 through TryParseTypedLiteral.
            if (sp > 0 && sp < 12)
            {
                double v2;
                if (TryParseTypedLiteral(s, out v2))
                {
                    v = (neg ? -1 : 1) * v2;
                    return true;
                }
            }
        }

        // T#…total milliseconds
        if (s.StartsWith("T#", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("t#", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("S5T#", StringComparison.OrdinalIgnoreCase))
        {
            double dv;
            if (TryParseTime(s.Length > 4 && s.StartsWith("S5T#", StringComparison.OrdinalIgnoreCase) ? s.Substring(4).TrimStart() : s.Substring(2).TrimStart(), out dv))
            {
                v = (neg ? -1 : 1) * dv;
                return true;
            }
        }
        // D#…yyyy-mm-dd
        if (s.StartsWith("D#", StringComparison.OrdinalIgnoreCase) || s.StartsWith("d#", StringComparison.OrdinalIgnoreCase))
        {
            string r = s.Substring(2).TrimStart();
            double dv;
            v = double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out dv) ? (neg ? -1 : 1) * dv : 0;
            return true;
        }

        // 十六进制 16#XX / 2#01110
        int hashAt = s.IndexOf('#');
        // Radix literals: 16#FF gives 255, 2#0101 gives 5, 2#1111_0000 240 and 8#17 gives 15.
        // Other radix values, and digits the radix lacks, fall through to the plain parse.
        if (hashAt >= 0 && hashAt < s.Length - 1)
        {
            string prefix = s.Substring(0, hashAt);
            string r = s.Substring(hashAt + 1).Replace("_", "");
            int radix;
            if (int.TryParse(prefix, NumberStyles.Integer, CultureInfo.InvariantCulture, out radix))
            {
                try
                {
                    if (radix == 2) { v = Convert.ToInt32(r, 2) * (neg ? -1 : 1); return true; }
                    if (radix == 16) { v = Convert.ToInt32(r, 16) * (neg ? -1 : 1); return true; }
                    if (radix == 8) { v = Convert.ToInt32(r, 8) * (neg ? -1 : 1); return true; }
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
            }
        }

        // 普通浮点/整数
        double vflt;
        // The invariant culture with AllowThousands reads "1,000" as 1000 and "1.5" as 1.5,
        // whatever the machine's locale.
        if (double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out vflt))
        {
            v = (neg ? -1 : 1) * vflt;
            return true;
        }
        v = 0;
        return false;
    }

    private static bool IsTypePrefix(string up)
    {
        return TypePrefixes.Contains(up);
    }

    /// <summary>
    /// Picks the type by the word before the first space, ignoring case, and returns false only for
    /// a word it does not know, so TryParseNumber can go on to the other forms. A known word with
    /// an unreadable body gives 0 and true. BOOL is 1 only for "TRUE" or "1".
    /// </summary>
    private static bool TryParseTypedLiteral(string lit, out double v)
    {
        v = 0;
        int sp = lit.IndexOf(' ');
        if (sp <= 0) return false;

        string type = lit.Substring(0, sp);
        string body = lit.Substring(sp + 1).TrimStart();

        double d;
        switch (type.ToUpperInvariant())
        {
            case "BOOL":
                v = (body.ToUpperInvariant() == "TRUE" || body == "1") ? 1 : 0;
                return true;

            case "BYTE":
            case "SINT":
            case "WORD":
            case "INT":
            case "UINT":
            case "DWORD":
            case "DINT":
            case "UDINT":
            case "BLOCK": case "BLK": case "CHAIN": case "CYCLE": case "BLOCK_FC": case "BLOCK_FB":
            case "BLOCK_DB": case "BLOCK_SDB": case "DATABLOCK": case "SYSDATABLOCK":
            case "REF": case "POINTER": case "ANY": case "UDT":
            case "E":
            case "Q": case "A":
            case "F":
                v = double.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
                return true;

            case "LINT":
            case "ULINT":
            case "LWORD":
            case "REAL":
            case "DATE_AND_TIME":
            case "DT":
            case "LREAL":
            case "DATE":
            case "D":
            case "LDATE":
            case "BLOCK_DBFB":
            case "REALPTR":
            case "S5TIME":
            case "TIME":
            case "STRUCT":
                v = double.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
                return true;

            case "TIME_OF_DAY":
            case "WSTRING":
            case "STRING":
            case "WBLOCK":
            case "WCHAR":
            case "CHAR":
                {
                    // Character types read the text between the first pair of single quotes, so
                    // "CHAR '7'" gives 7; unlike the other branches, this parse uses the current
                    // culture.
                    int q = body.IndexOf('\'');
                    if (q >= 0 && q < body.Length - 1)
                    {
                        int q2 = body.IndexOf('\'', q + 1);
                        if (q2 > q) body = body.Substring(q + 1, q2 - q - 1);
                    }
                    else body = body.Trim('\'');
                    double v2;
                    v = double.TryParse(body, out v2) ? v2 : 0;
                    return true;
                }

            default:
                return false;
        }
    }

    /// <summary>
    /// Two forms. In the colon form "02:30:15.5" gives 2×3600000 + 30×60000 + 15.5×1000 = 9015500,
    /// and any part that cannot be read counts as 0 while the result is still true.
    /// </summary>
    private static bool TryParseTime(string body, out double ms)
    {
        // 支持 TIME_OF_DAY#02:30:15.500
        if (body.Length > 0 && body.Contains(':'))
        {
            var parts = body.Split(':');
            double h = 0, m = 0, s = 0;
            if (parts.Length >= 1) double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out h);
            if (parts.Length >= 2) double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out m);
            if (parts.Length >= 3) double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out s);
            ms = h * 3600000.0 + m * 60000.0 + s * 1000.0;
            return true;
        }

        // 标准 TIME 字面量：[H h][M m][S s][MS ms]
        ms = 0;
        var acc = new StringBuilder();
        bool any = false;
        // Digits and '.' collect into a number, and the next character closes it with its unit:
        // "1h30m" gives 3600000 + 1800000 = 5400000. A character that follows no digits adds
        // nothing, so separators such as '_' are passed over; a trailing number with no unit is
        // never added, so "500" alone returns false.
        for (int k = 0; k < body.Length; k++)
        {
            char ch = body[k];
            if (char.IsDigit(ch) || ch == '.')
            {
                acc.Append(ch);
                continue;
            }
            var num = acc.ToString();
            acc.Clear();
            double v;
            if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                continue;
            double factor;
            char u = char.ToLowerInvariant(ch);
            switch (u)
            {
                case 'd': factor = 86400000.0; break;
                case 'h': factor = 3600000.0; break;
                case 'm':
                    // An 'm' directly followed by 's' means milliseconds, and the 's' is consumed
                    // here so it is not read as a second unit.
                    if (k + 1 < body.Length && char.ToLowerInvariant(body[k + 1]) == 's') { factor = 1.0; k++; }
                    else factor = 60000.0;
                    break;
                case 's': factor = 1000.0; break;
                case 'u': factor = 1.0 / 1000.0; break; // μs
                case 'n': factor = 1.0 / 1000000.0; break; // ns
                default: factor = 1.0; break;
            }
            ms += v * factor;
            any = true;
        }
        return any;
    }

    /// <summary>
    /// '\0' tells Lex that the character has no ASCII counterpart, so Lex keeps the original
    /// character.
    /// </summary>
    private static char HalfWidthOf(char ch)
    {
        switch (ch)
        {
            case '：': return ':';
            case '＝': return '=';
            case '．': return '.';
            case '＋': return '+';
            case '－': return '-';
            case '＊': return '*';
            case '／': return '/';
            case '（': return '(';
            case '）': return ')';
            case '，': return ',';
            case '；': return ';';
            case '〈': return '<';
            case '〉': return '>';
            case '【': return '[';
            case '】': return ']';
            default: return '\0';
        }
    }

    // 判断字符是否已经是半角（用于排除中文识别误判）
    private static bool IsHalfWidth(char ch)
    {
        return ch <= 0x7F;
    }

    // ==================== 工具方法 ====================

    private Tok Cur => _pos < _toks.Count ? _toks[_pos] : _toks[_toks.Count - 1];
    /// <summary>
    /// Matches a token by Upper, or an Op token by its Text; Num, Str and Eof tokens carry no
    /// Upper, so a string literal 'IF' can never pass for the keyword IF.
    /// </summary>
    private bool Is(string up) => Cur.Upper == up || (Cur.Kind == K.Op && Cur.Text == up);
    private bool AtEnd => Cur.Kind == K.Eof;

    /// <summary>
    /// Returns the current token and steps past it; at the end it returns Eof again.
    /// </summary>
    private Tok Next() => _pos < _toks.Count ? _toks[_pos++] : Cur;

    private bool Eat(string up)
    {
        if (Is(up)) { _pos++; return true; }
        return false;
    }

    /// <summary>
    /// On a mismatch it only records an error and does not move, so the caller goes on from the
    /// same token.
    /// </summary>
    private void Expect(string up)
    {
        if (!Eat(up))
            Error(Cur.Line, $"缺少 {up}，当前 {Cur.Text}");
    }

    private void Error(int line, string msg)
    {
        _errors.Add($"第 {line} 行: {msg}");
    }

    // ==================== 主体解析 ====================

    private BlockStmt Run()
    {
        var body = new List<LogicStmt>();

        // Top-level loop over statements and sections until Eof.
        while (!AtEnd)
        {
            // These section names are Ident tokens and are matched by Upper.
            if (Is("VAR_TEMP") || Is("VAR_INPUT") || Is("AUTHOR"))
            {
                ParseVarSection();
                continue;
            }

            if (Is("CONST"))
            {
                // Entries take the form name [: type] := value (or = value). A value set here
                // replaces any constant passed to Compile under the same name. Whatever an entry
                // leaves that is not a name (';', a value it cannot read) is stepped over.
                Next();
                while (!Is("END_CONST") && !AtEnd)
                {
                    if (Cur.Kind == K.Ident)
                    {
                        string name = Cur.Text;
                        Next();
                        if (Eat(":")) ParseTypeText();
                        if (Is(":=") || Is("="))
                        {
                            Next();
                            double val;
                            if (ParseConstValue(out val))
                                _constants[name] = val;
                        }
                    }
                    if (!Is("END_CONST") && Cur.Kind != K.Ident) Next();
                }
                // A CONST block without END_CONST simply ends at Eof, with no error.
                if (Is("END_CONST")) Next();
                continue;
            }

            // Only the REGION or ENDREGION word itself is consumed; the tokens after it are parsed
            // as statements. A stray ';' (as after END_IF) is skipped, as ReadUntil does.
            if (Is("REGION") || Is("ENDREGION") || Is(";"))
            {
                Next();
                continue;
            }

            // Null means the statement was consumed but produced nothing, as with a call, SET_DID
            // or text that could not be parsed.
            var st = ParseAssignOrCall();
            if (st != null)
                body.Add(st);
        }

        return new BlockStmt { Items = body };
    }

    // ---------- 声明块 ----------

    private void ParseVarSection()
    {
        // Each entry has the form name : type [:= value] [;]; an initial value is parsed and then
        // thrown away.
        Next(); // 跳过 VAR_TEMP / VAR_INPUT / AUTHOR

        while (!Is("END_VAR") && !AtEnd)
        {
            if (Cur.Kind != K.Ident)
            { Next(); continue; }

            string name = Cur.Text;
            Next();
            // Without a ':' the name is reported and not declared, and the loop goes on from the
            // token after the name.
            if (!Eat(":")) { Error(Cur.Line, $"声明 {name} 缺少 :"); continue; }

            var type = ParseTypeText();

            if (Is(":=") || Is("="))
            {
                Next();
                double v;
                ParseConstValue(out v);
            }

            if (Is(";")) Next();

            // The name goes into _declared before FindOrCreate, so a new variable is made as a
            // LOCAL with the parsed type, or DINT when none was read. If Compile has already bound
            // an external under this name, that external is returned and no local is made.
            _declared.Add(name);
            FindOrCreate(name, type != null ? type : "DINT", "TEMP");
        }
        // Eat is used rather than Expect, so a section that runs to Eof without END_VAR is not
        // reported.
        Eat("END_VAR");
    }

    private string ParseTypeText()
    {
        // Returns null when the current token is not a word (a number, for example), and the
        // caller then uses DINT.
        if (Cur.Kind != K.Ident && Cur.Kind != K.Kw) return null;

        // 支持成员访问类型（如 "db1.ar" 字符串声明）
        var sb = new StringBuilder(Cur.Text);
        Next();

        while (Is("."))
        {
            Next();
            if (Cur.Kind != K.Ident && Cur.Kind != K.Kw) break;
            sb.Append('.').Append(Cur.Text);
            Next();
        }
        return sb.ToString();
    }

    private bool ParseConstValue(out double val)
    {
        double sign = 1;
        // Leading signs fold together, so "- -5" gives 5.
        while (Is("-") || Is("+"))
        {
            if (Is("-")) sign = -sign;
            Next();
        }

        // Number and string tokens go through TryParseNumber; an unreadable one gives 0 but still
        // counts as a value.
        if (Cur.Kind == K.Num || Cur.Kind == K.Str)
        {
            double v;
            TryParseNumber(Cur.Text, out v);
            Next();
            val = sign * v;
            return true;
        }

        if (Cur.Kind == K.Kw && (Cur.Upper == "TRUE" || Cur.Upper == "FALSE"))
        {
            val = sign * (Cur.Upper == "TRUE" ? 1 : 0);
            Next();
            return true;
        }

        if (Is(","))
        {
            // 列表初始化如 (1, 2, 3)
            Next();
            val = 0;
            return true;
        }

        // For any other token only the signs have been consumed, and the caller decides what to do
        // with what is left.
        val = 0;
        return false;
    }

    private void SkipToSemicolon()
    {
        // Stops at the next ';', which it consumes, or before any Ident that does not start with a
        // digit, which leaves the next statement's or declaration's name to the caller. Numbers,
        // operators, strings and keywords other than END_VAR, END_CONST and AUTHOR are stepped
        // over.
        while (!AtEnd && !Is(";"))
        {
            if (((Cur.Kind == K.Kw && Cur.Upper == "END_VAR")
                 || (Cur.Kind == K.Kw && Cur.Upper == "END_CONST")
                 || (Cur.Kind == K.Kw && Cur.Upper == "AUTHOR")
                 || (Cur.Kind == K.Ident && !(Cur.Text.Length > 0 && char.IsDigit(Cur.Text[0]))
                     && Cur.Upper != "IF" && Cur.Upper != "ELSIF" && Cur.Upper != "ELSE"
                     && Cur.Upper != "END_IF" && Cur.Upper != "CASE" && Cur.Upper != "OF" && Cur.Upper != "END_CASE")))
                break;
            Next();
        }
        if (Is(";")) Next();
    }

    // ---------- 语句 ----------

    private LogicStmt ParseAssignOrCall()
    {
        // Parses one statement and returns null when it yields nothing to run.
        if (AtEnd) return null;

        var t = Cur;

        if (t.Kind == K.Kw && (t.Upper == "IF"))
            return ParseIfOrCase();
        if (t.Kind == K.Kw && (t.Upper == "CASE"))
            return ParseCase();

        // 函数调用作为语句（比如自定义 FC 调用），直接跳过
        if (t.Kind == K.Ident && _pos + 1 < _toks.Count && _toks[_pos + 1].Text == "(")
        {
            int depth = 0;
            while (!AtEnd)
            {
                if (Is("(")) depth++;
                else if (Is(")")) { depth--; if (depth == 0) { Next(); break; } }
                else if (Is(";") && depth == 0) break;
                Next();
            }
            if (Is(";")) Next();
            return null;
        }

        // SET_DID and SET_IID are dropped together with everything up to the next ';'.
        if (t.Kind == K.Kw && (t.Upper == "SET_DID" || t.Upper == "SET_IID"))
        {
            Next();
            SkipToSemicolon();
            return null;
        }

        // 赋值语句 lhs := rhs;
        {
            // The left side is parsed as a full expression and then narrowed to a variable by
            // ExtractVar.
            var lhs = ParseExpr();
            if (lhs == null) { SkipToSemicolon(); return null; }
            // Text with no ':=', such as a bare "x;", is discarded up to its ';'.
            if (!Eat(":="))
            {
                // 可能误解析为表达式，直接丢弃等于占位语句
                SkipToSemicolon();
                return null;
            }
            var rhs = ParseExpr();
            // A missing ';' is reported, but the assignment is still kept if both its target and
            // its value were resolved.
            if (!Eat(";"))
            {
                Error(Cur.Line, "赋值语句缺少 ;");
                SkipToSemicolon();
            }
            // A left side that is a literal, a CONST name, a call or a binary expression gives no
            // target, and the statement is dropped without an error.
            var v = ExtractVar(lhs);
            if (v != null && rhs != null)
                return new AssignStmt { Target = v, Value = rhs, Line = t.Line };
            return null;
        }
    }

    private LogicStmt ParseIfOrCase()
    {
        // ParseAssignOrCall calls this only for IF.
        if (Is("IF"))
        {
            Next();
            var cond = ParseExpr();
            if (!Eat("THEN"))
                Error(Cur.Line, "IF 语句缺少 THEN");

            // IF expr THEN / ELSIF expr THEN ... / ELSE ... / END_IF
            var thenBody = new List<LogicStmt>();
            // ReadUntil leaves the stop word as the current token, so the checks below can see it.
            ReadUntil(new[] { "ELSIF", "ELSE", "END_IF" }, thenBody);

            // Line is read after the THEN body, so it is the line of the ELSIF, ELSE or END_IF
            // that ended that body.
            var iff = new IfStmt { Condition = cond, ThenBody = thenBody, Line = Cur.Line };
            var tail = iff;
            // Each ELSIF becomes an IfStmt that is the sole else statement of the one before it,
            // and tail follows the innermost, so "IF a THEN x ELSIF b THEN y ELSE z END_IF"
            // becomes If(a){x} else {If(b){y} else {z}}.
            while (Is("ELSIF"))
            {
                Next();
                var branchCond = ParseExpr();
                if (!Eat("THEN"))
                    Error(Cur.Line, "ELSIF 语句缺少 THEN");
                var branchBody = new List<LogicStmt>();
                ReadUntil(new[] { "ELSIF", "ELSE", "END_IF" }, branchBody);
                var nested = new IfStmt { Condition = branchCond, ThenBody = branchBody };
                AppendElse(tail, nested);
                tail = nested;
            }
            if (Eat("ELSE"))
            {
                var elseBody = new List<LogicStmt>();
                ReadUntil(new[] { "END_IF" }, elseBody);
                AppendElse(tail, elseBody);
            }
            if (Is("END_IF")) Next();
            else Error(Cur.Line, "IF 语句缺少 END_IF");
            return iff;
        }

        // 未知 if/case 变体，跳过
        Next();
        SkipToSemicolon();
        return null;
    }

    private static void AppendElse(IfStmt target, LogicStmt nested)
    {
        // Makes the single statement (an ELSIF's IfStmt or a later CASE branch) the whole
        // else-branch, replacing any ElseBody set before.
        if (nested is IfStmt)
            target.ElseBody = new List<LogicStmt> { nested };
        else
            target.ElseBody = new List<LogicStmt> { nested };
    }

    private static void AppendElse(IfStmt target, List<LogicStmt> body)
    {
        // Makes the list the whole else-branch of target, replacing any ElseBody set before.
        if (body.Count == 1 && body[0] is IfStmt)
            target.ElseBody = body;
        else
            target.ElseBody = body;
    }

    private LogicStmt ParseCase()
    {
        Next(); // CASE
        var selector = ParseExpr();
        // A missing OF is not reported.
        Eat("OF");

        var branches = new List<IfStmt>();
        List<LogicStmt> elseBody = null;

        while (!Is("END_CASE") && !AtEnd)
        {
            if (Is("ELSE"))
            {
                // ELSE ends the branch list: its statements run up to END_CASE, and the loop
                // stops.
                Next();
                var elseStmts = new List<LogicStmt>();
                ReadUntil(new[] { "END_CASE" }, elseStmts);
                elseBody = elseStmts;
                break;
            }

            // case 值列表（可能带范围如 1..5 或逗号列表）
            var values = new List<LogicExpr>();
            // Each label becomes its test: selector = value, or for a range lo..hi
            // selector >= lo AND selector <= hi.
            for (;;)
            {
                var lo = ParseExpr();
                // "1, 3..5:" gives (sel = 1) OR (sel >= 3 AND sel <= 5); the same selector node
                // sits in every test.
                values.Add(Eat("..") ? Bin("AND", Bin(">=", selector, lo), Bin("<=", selector, ParseExpr())) : Bin("=", selector, lo));
                if (Eat(",")) continue;
                break;
            }
            // A missing ':' after the labels is not reported.
            Eat(":");

            // 块体只读到下一个支进或 END_CASE
            var body = new List<LogicStmt>();
            // A branch body ends at END_CASE, at ELSE, or at a number followed by ':', ',' or '..'.
            // A label that is not a numeric literal is not seen as a new branch.
            ReadUntil(new[] { "END_CASE", "ELSE" }, body, stopOnColon: true);

            // 本版本没有 CASE 语句：每个分支是一条 IF（选择量等于任一标签或落在其范围内），依次接在前一条的 ELSE 里。
            LogicExpr cond = null;
            foreach (var value in values)
                cond = cond == null ? value : Bin("OR", cond, value);
            branches.Add(new IfStmt { Condition = cond, ThenBody = body });
        }

        Eat("END_CASE");

        // With no labelled branches, the CASE becomes a plain block of the ELSE statements, or an
        // empty block.
        if (branches.Count == 0) return new BlockStmt { Items = elseBody ?? new List<LogicStmt>() };
        if (elseBody != null) AppendElse(branches[branches.Count - 1], elseBody);
        // Walking back from the last branch turns three branches into b0 else { b1 else { b2 else
        // { ELSE statements } } }, and b0 heads the chain.
        for (int i = branches.Count - 1; i > 0; i--) AppendElse(branches[i - 1], branches[i]);
        return branches[0];
    }

    // 循环读语句直到遇到停止标记（用于 IF/CASE 体）
    private void ReadUntil(string[] stops, List<LogicStmt> body, bool stopOnColon = false)
    {
        while (!AtEnd)
        {
            // Stray ';' tokens between statements are skipped.
            if (Is(";"))
            {
                Next();
                continue;
            }

            foreach (var s in stops)
            {
                if (Is(s))
                {
                    // 不消费停止标记，留给 ParseIfOrCase / ParseCase 处理
                    return;
                }
            }

            // CASE 分支体遇到下一个分支标签（如 "2:"、"2," 或 "2..5"）时停止
            if (stopOnColon && Cur.Kind == K.Num && _pos + 1 < _toks.Count
                && (_toks[_pos + 1].Text == ":" || _toks[_pos + 1].Text == "," || _toks[_pos + 1].Text == ".."))
                return;

            // When a statement produces nothing and the cursor is not at a ';' or a branch word,
            // the rest of that statement is skipped up to its ';'.
            var stmt = ParseAssignOrCall();
            if (stmt != null)
                body.Add(stmt);
            else if (!Is(";") && !Is("END_IF") && !Is("END_CASE") && !Is("ELSE") && !Is("ELSIF"))
                SkipToSemicolon();
        }
    }

    // ---------- 表达式（优先级从低到高） ----------

    private LogicExpr ParseExpr() => ParseOr();

    // 本版本语句树的节点写法
    private static ConstExpr Const(double v) => new ConstExpr { Value = v };
    /// <summary>
    /// Builds a binary node; the operator is stored as the string that the parse methods below pass
    /// in.
    /// </summary>
    private static BinaryExpr Bin(string op, LogicExpr l, LogicExpr r) => new BinaryExpr { Op = op, Left = l, Right = r };
    private static UnaryExpr Un(string op, LogicExpr e) => new UnaryExpr { Op = op, Operand = e };

    private LogicExpr ParseOr()
    {
        // Precedence from lowest to highest is OR, XOR, AND, comparison, + -, * / MOD DIV, ** and
        // then the unary operators, so "a + b * c = d AND e" parses as ((a + (b * c)) = d) AND e.
        var left = ParseXor();
        while (!AtEnd && (Is("OR") || Is("||") || Is("OR!")))
        {
            Next();
            var right = ParseXor();
            left = Bin("OR", left, right == null ? Const(0) : right);
        }
        return left;
    }

    private LogicExpr ParseXor()
    {
        var left = ParseAnd();
        while (!AtEnd && Is("XOR"))
        {
            Next();
            var right = ParseAnd();
            left = Bin("XOR", left, right == null ? Const(0) : right);
        }
        return left;
    }

    private LogicExpr ParseAnd()
    {
        var left = ParseCompare();
        while (!AtEnd && (Is("AND") || Is("&&") || Is("AND!")))
        {
            Next();
            var right = ParseCompare();
            left = Bin("AND", left, right == null ? Const(0) : right);
        }
        return left;
    }

    private LogicExpr ParseCompare()
    {
        var left = ParseAdd();
        while (!AtEnd && (Is("=") || Is("<") || Is(">") || Is("<=") || Is(">=") ||
                          Is("<>") || Is("!=") || Is("!") || Is("=<") || Is("=>")))
        {
            // Comparison operators chain to the left, so "a < b < c" becomes (a < b) < c.
            string op = Next().Upper;
            // A '!' with no '=' after it ends the comparison and returns NOT of everything parsed
            // so far.
            if (op == "!" && !Is("="))
                return Un("NOT", left); // 单独 NOT
            // A following '=' is appended to the operator, so '!' and '=', lexed as two tokens,
            // become "!=" and then "<>".
            if (Eat("=")) op += "=";
            var right = ParseAdd();
            if (right == null) right = Const(0);
            // "!=", "=<" and "=>" are stored as "<>", "<=" and ">=".
            left = Bin(op == "!=" ? "<>" : op == "=<" ? "<=" : op == "=>" ? ">=" : op, left, right);
        }
        return left;
    }

    private LogicExpr ParseAdd()
    {
        var left = ParseMul();
        while (!AtEnd && (Is("+") || Is("-")))
        {
            string op = Next().Text;
            var right = ParseMul();
            if (right == null) right = Const(0);
            left = Bin(op, left, right);
        }
        return left;
    }

    private LogicExpr ParseMul()
    {
        var left = ParsePow();
        while (!AtEnd && (Is("*") || Is("/") || Is("MOD") || Is("DIV")))
        {
            string op = Next().Upper;
            var right = ParsePow();
            if (right == null) right = Const(0);
            left = Bin(op, left, right);
        }
        return left;
    }

    private LogicExpr ParsePow()
    {
        var left = ParseUnary();
        // An 'if', not a loop, so each operand takes at most one "**"; '^' is stored as "**".
        if (!AtEnd && (Is("**") || Is("^")))
        {
            Next();
            var right = ParseUnary();
            left = Bin("**", left, right == null ? Const(0) : right);
        }
        return left;
    }

    private LogicExpr ParseUnary()
    {
        if (AtEnd) return Const(0);

        var t = Cur;
        // '-' gives NEG, '+' is dropped and NOT or '!' gives NOT, and they nest: "- -x" is NEG(NEG
        // x). Because unary binds tighter than comparison, "NOT a = b" is (NOT a) = b.
        if (t.Kind == K.Op && t.Text == "-")
        {
            Next();
            var r = ParseUnary();
            return r == null ? (LogicExpr)Const(0) : Un("NEG", r);
        }
        if (t.Kind == K.Op && t.Text == "+")
        {
            Next();
            return ParseUnary() ?? Const(0);
        }
        if (Is("NOT") || Is("!"))
        {
            Next();
            var r = ParseUnary();
            return r == null ? (LogicExpr)Const(0) : Un("NOT", r);
        }

        return ParsePrimary();
    }

    private LogicExpr ParsePrimary()
    {
        // Every path below consumes at least one token unless the cursor is at Eof, which keeps
        // the statement loops moving.
        if (AtEnd) return Const(0);

        var t = Cur;

        // 数字字面量
        if (t.Kind == K.Num)
        {
            double v;
            // Literals are folded to numbers here, so "T#5s" becomes Const(5000) and an unreadable
            // literal becomes 0.
            TryParseNumber(t.Text, out v);
            Next();
            return Const(v);
        }

        // 字符串字面量
        if (t.Kind == K.Str)
        {
            // String literals have no numeric value and compile to 0.
            Next();
            return Const(0);
        }

        // 括号
        if (Is("("))
        {
            Next();
            var e = ParseExpr();
            // A missing ')' is not reported.
            Eat(")");
            return e != null ? e : Const(0);
        }

        // TRUE / FALSE
        if (t.Kind == K.Kw)
        {
            if (t.Upper == "TRUE") { Next(); return Const(1); }
            if (t.Upper == "FALSE") { Next(); return Const(0); }

            // 类型转换：INT#x / REAL#x / BOOL#1 / DINT#12345
            foreach (var prefix in new[] { "BOOL#", "INT#", "DINT#", "REAL#", "DWORD#", "WORD#", "BYTE#", "LREAL#" })
            {
                if (t.Text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    Next();
                    double dv;
                    string rest = t.Text.Substring(prefix.Length).Trim();
                    if (prefix == "BOOL#") return Const(rest.Trim() == "1" ? 1 : 0);
                    if (double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out dv))
                        return Const(dv);
                    return Const(0);
                }
            }

            // 其它关键字 → 当 0 处理
            Next();
            return Const(0);
        }

        // 标识符 / 成员访问 / 变量
        if (t.Kind == K.Ident || t.Kind == K.Kw)
        {
            string text = t.Text;

            // 支持 "db1.ar[i].var" "q0.0" "#i" "#local_var" "varname"
            // A name of the CONST block reads as its value.
            if (_constants.TryGetValue(text.TrimStart('#'), out var cv)) { Next(); return Const(cv); }
            // A called function's name is not resolved as a variable.
            LogicVar v = _pos + 1 < _toks.Count && _toks[_pos + 1].Text == "(" ? null : ResolveVar(t, null);
            Next();
            // 下标只解析（本版本的变量没有下标，同 ResolveVar），其后的 .member 照 ResolveMember 接上。
            while (v != null && (Is("[") || Is(".") && _pos + 1 < _toks.Count && _toks[_pos + 1].Kind == K.Ident))
            {
                // Each ".member" replaces the variable with ResolveMember's result.
                if (Eat(".")) { v = ResolveMember(v, Cur.Text); Next(); continue; }
                Next();
                // Subscripts are parsed and thrown away; a comma allows several dimensions, as in
                // "a[i, j]".
                do ParseExpr(); while (Eat(","));
                Expect("]");
            }

            // 函数调用
            if (Is("("))
            {
                // The arguments are skipped by paren depth and the whole call reads as 0, so
                // "LIMIT(0, x, 10)" gives Const(0).
                int start = _pos;
                int depth = 0;
                while (!AtEnd)
                {
                    if (Is("(")) depth++;
                    else if (Is(")")) { depth--; if (depth == 0) { Next(); break; } }
                    if (!Is(")") || depth > 0) Next();
                }
                return Const(0);
            }

            return new VarExpr { Var = v };
        }

        // 未知 token → 跳过
        Next();
        return Const(0);
    }

    // ---------- 变量解析 ----------

    /// <summary>从 LogicExpr 提取 LogicVar，用于赋值左值。</summary>
    private static LogicVar ExtractVar(LogicExpr e)
    {
        // Unary wrappers are peeled off, so "NOT x := ..." targets x, while a binary left side
        // gives null.
        if (e is VarExpr lv) return lv.Var;
        if (e is ConstExpr) return null;
        if (e is UnaryExpr u) return ExtractVar(u.Operand);
        return null;
    }

    /// <summary>
    /// 根据 token 解析变量引用。
    /// 支持：标识符、db1.ar[i].var、#i、#local、q0.0、%Q0.0 等。
    /// </summary>
    private LogicVar ResolveVar(Tok t, string type)
    {
        // Tries the known bindings first and otherwise reshapes the text step by step down to a
        // base name, then binds that name and any members through FindOrCreate.
        string text = t.Text;

        // 1) 去掉地址前缀 #
        bool isAddr = text.StartsWith("#");
        if (isAddr) text = text.Substring(1);

        // 本版本：已绑定的名字、外部变量（监视表、块接口、DB 成员）或绝对地址（M0.0、%I0.0、DB1.INT.0）。
        // 新遇到的地址在本段共用一个变量；用到的地址变量随 locals 交给调用方。
        var hit = _byName.TryGetValue(text, out var known) ? known : ExternalVars.ResolveStrict(_external, text.TrimStart('%'));
        // A hit returns at once, so none of the reshaping below applies to it; an address variable
        // is recorded in _external and _locals only once each.
        if (hit != null)
        {
            if (hit.Address != null && !_external.Contains(hit)) _external.Add(hit);
            if (hit.Address != null && !_locals.Contains(hit)) _locals.Add(hit);
            return hit;
        }

        // 2) 去掉 db1. / gdb0. 前缀（GLOBAL DB 地址）
        if (text.StartsWith("db", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("gdb", StringComparison.OrdinalIgnoreCase))
        {
            // Any name starting with db or gdb loses everything up to its first '.', so
            // "DB1.Speed" becomes "Speed".
            int dotIdx = text.IndexOf('.');
            if (dotIdx >= 0)
                text = text.Substring(dotIdx + 1);
        }

        // 3) 地址形态：Q0.0 / M5 / P0.1 / D0 / W0 / %Q0.0 等
        var m = System.Text.RegularExpressions.Regex.Match(text,
            @"^[%]?([qQmMpPeEffE])(0\.)?(\d+)|[qQ](0\.)?(\d+)");
        // The match has to start at index 0, as "Q0.0" or "M10" do; that part is removed, which
        // leaves nothing for those two.
        if (m.Success && m.Index == 0)
        {
            text = text.Substring(m.Value.Length);
        }
        else if (text.StartsWith("q", StringComparison.OrdinalIgnoreCase))
        {
            // 确保整个地址都被消耗（处理 "q0.0.0" 这种奇怪写法）
            if (!string.Equals(text, "q", StringComparison.OrdinalIgnoreCase))
            {
                // 如果剩余部分不是纯数字或 . 组合，可能是数组索引
                text = "";
            }
        }

        // 4) 多点地址截断到第一个点
        if (text.Count(c => c == '.') > 1)
        {
            // Text with two or more dots keeps only what comes before the first one, so "a.b.c"
            // becomes "a".
            int dot2 = text.IndexOf('.');
            if (dot2 >= 0)
                text = text.Substring(0, dot2);
        }

        if (text.Length == 0)
        {
            // 完全被地址消耗
            return FindOrCreate("__D_" + t.Text, type ?? "DINT", "TEMP");
        }

        // 5) 解析 [index]
        var indexChain = new List<string>();
        string baseName;
        int bracketPos = text.IndexOf('[');
        if (bracketPos >= 0)
        {
            // Only the first subscript is collected, and the base name is what comes before it or
            // before the first '.'.
            baseName = text.Substring(0, bracketPos);
            int end = text.IndexOf(']', bracketPos);
            if (end >= 0)
                indexChain.Add(text.Substring(bracketPos + 1, end - bracketPos - 1));
        }
        else
        {
            int dot = text.IndexOf('.');
            baseName = dot >= 0 ? text.Substring(0, dot) : text;
        }

        // 6) 解析 .member 后缀
        var memberNames = new List<string>();
        int dotPos = text.IndexOf('.');
        if (dotPos > 0)
        {
            // 剩余部分（排除已解析的 [index]）
            string rest = text.Substring(dotPos + 1);
            foreach (var m2 in rest.Split('.'))
            {
                string mt = m2.Trim();
                // 跳过纯数字（可能是地址残留）
                if (mt.Length > 0 && !(mt.Length == 1 && char.IsDigit(mt[0])))
                    memberNames.Add(mt);
            }
        }

        // 7) 解析基名（区分地址变量与普通标识符）
        // 地址形态：q0, q0.0, m100, p0, i5.0, aa0 等（字母+数字+可选小数点）
        bool isAddrBase = baseName.Length > 0
                          && char.IsLetter(baseName[0])
                          && baseName.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '_');

        type = type ?? "DINT";

        LogicVar vRoot;

        // Both paths bind the base name the same way. A '#' prefix makes the type of a newly
        // created address variable REF.
        if (isAddrBase)
        {
            // 地址变量：直接查找或创建（不带 chain）
            if (isAddr)
                type = "REF";
            // Type REF applies only if FindOrCreate makes a new variable here; an existing binding
            // keeps its type.
            vRoot = FindOrCreate(baseName, type, "TEMP");
        }
        else
        {
            // 普通标识符（SCL 变量/FB 实例/GLOBAL DB 成员/结构体）
            vRoot = FindOrCreate(baseName, type, "TEMP");
        }

        // 8) 附加 chain（index 先，member 后，与存储层约定一致）
        foreach (var idx in indexChain)
        {
            // 本版本的变量没有下标：下标只解析（其中的变量照样检查）。
            ParseSimpleExpr(idx);
        }
        // Each member replaces the root, so "s.a" returns the shared __V__UDT.a rather than s,
        // although s is still bound.
        foreach (var mn in memberNames)
        {
            vRoot = ResolveMember(vRoot, mn);
        }

        return vRoot;
    }

    /// <summary>简单表达式解析（数字/变量/#引用/问号三元式）。</summary>
    private LogicExpr ParseSimpleExpr(string token)
    {
        // Used on the raw text inside a subscript. In the form "a?b:c" where both a and c are
        // plain numbers, the larger one is returned, so "2?i:7" gives 7.
        token = token.Trim();

        // 三元式 ? expr : expr（SCL 条件索引 [i?e:j]）→ 取较大值
        int qpos = token.IndexOf('?');
        if (qpos >= 0)
        {
            string left = token.Substring(0, qpos);
            string right = token.Substring(qpos + 1);
            int cpos = -1, depth = 0;
            for (int i = 0; i < right.Length; i++)
            {
                char ch = right[i];
                if (ch == '[') depth++;
                else if (ch == ']') depth--;
                else if (ch == ':' && depth == 0) { cpos = i; break; }
            }
            if (cpos >= 0)
            {
                string e1 = left.Trim();
                string e2 = right.Substring(cpos + 1).Trim();
                double v1, v2;
                bool ok1 = double.TryParse(e1, NumberStyles.Float, CultureInfo.InvariantCulture, out v1);
                bool ok2 = double.TryParse(e2, NumberStyles.Float, CultureInfo.InvariantCulture, out v2);
                if (ok1 && ok2) return Const(v1 >= v2 ? v1 : v2);
            }
        }

        // 常量（整数）
        double v;
        // This parse uses the current culture; any text that is not a number is resolved as a
        // single variable name.
        if (double.TryParse(token, out v))
            return Const(v);

        // 变量/地址引用
        return new VarExpr { Var = ResolveVar(new Tok { Kind = K.Ident, Text = token, Upper = token.ToUpperInvariant() }, null) };
    }

    /// <summary>解析成员访问 .var_name</summary>
    private LogicVar ResolveMember(LogicVar owner, string member)
    {
        // This version's variables carry no type name, so every owner shares __V__UDT.member. It
        // is always created as DINT.
        return FindOrCreate("__V__UDT"
                             + "." + member,
                            "DINT", "TEMP");
    }

    // ---------- 变量查找/创建 ----------

    private LogicVar FindOrCreate(string name, string type, string kind)
    {
        // Resolution order: an existing binding, then an external with that name (for undeclared
        // names only), then a new local. New variables are appended to _locals; externals found
        // here are not.
        if (_byName.TryGetValue(name, out var v)) return v;

        // 外部变量（FB 实例、GLOBAL DB）：如果未声明过，使用外部提供的变量
        if (!_declared.Contains(name))
        {
            // GLOBAL DB 按名称在外部基变量查找
            var gdb = _external.FirstOrDefault(x =>
                string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (gdb != null)
            {
                _byName[name] = gdb;
                return gdb;
            }
        }

        LogicVar res;
        // A declared name becomes a LOCAL; any other name becomes a TEMP and is reported.
        if (_declared.Contains(name))
        {
            res = new LogicVar { Name = name, Type = LsCompiler.ParseLocalType(type), Kind = "LOCAL" };
            _locals.Add(res);
        }
        else
        {
            // 没有声明、也不是外部变量或地址：未知变量。
            Error(Cur.Line, "未知变量: " + Cur.Text);
            res = new LogicVar { Name = name, Type = LsCompiler.ParseLocalType(type), Kind = "TEMP" };
            _locals.Add(res);
        }
        _byName[name] = res;
        return res;
    }

    private string MakeKey(string name) => name;

    // ==================== 词法使用的 Token ====================

    private sealed class Tok
    {
        /// <summary>
        /// Lex sets Upper on Ident, Kw, Op and Punc tokens and leaves it null on Num, Str and Eof
        /// tokens, which Is relies on.
        /// </summary>
        public K Kind;
        public string Text;
        public string Upper;
        public double Num;
        public int Line;
        public bool Local;

        public override string ToString() => $"[{Kind}] {Text}";
    }

    private enum K
    {
        Ident,
        Num,
        Str,
        Op,
        /// <summary>
        /// Lex uses Punc only for ';', ',' and '.'.
        /// </summary>
        Punc,
        Kw,      // 关键字
        Eof,
    }
}
