/*
 * Turns SCL source text into a flat list of tokens, each with a kind, its text, its starting line
 * and its character span, while skipping whitespace and the three comment forms (* *), // and { }.
 * Tokenize walks the string once with a single index and tries the cases in a fixed order: line
 * break, whitespace, comments, string literal, address, number, identifier or keyword,
 * two-character operator, and finally a one-character symbol. Every '\n' raises the line count,
 * including those inside comments and strings, so later tokens keep their true line.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.S7Simulator;

/// <summary>Token produced by <see cref="SclLexer"/>.</summary>
internal struct SclToken
{
    public SclTokenKind Kind;
    public string Text;
    public int Line;
    /// <summary>
    /// Start is the character offset of the token in the source and Length its character count, so
    /// src.Substring(Start, Length) equals Text for every token Tokenize builds.
    /// </summary>
    public int Start;
    public int Length;

    public SclToken(SclTokenKind kind, string text, int line, int start, int length)
    {
        Kind = kind;
        Text = text;
        Line = line;
        Start = start;
        Length = length;
    }
}

/// <summary>
/// SCL lexer.
/// Tokenizes SCL source into a token stream for structure analysis.
/// </summary>
internal static class SclLexer
{
    /// <summary>
    /// \G pins the match to the index passed to Match, so it can only succeed at the current
    /// position; it takes a letter from the set, with or without '%', then digits '.' digits, as in
    /// "%I0.0" or "M10.3".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AddressPattern =
        new System.Text.RegularExpressions.Regex(
            @"\G(?:([%][QqIiMmEeAa])(\d+)\.(\d+)|([QqIiMmEeAa])(\d+)\.(\d+))",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Lookups ignore case, so "if" and "End_If" are keywords too; TRUE and FALSE are not in the
    /// set and come out as Ident tokens.
    /// </summary>
    internal static readonly System.Collections.Generic.HashSet<string> Keywords =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "TYPE","END_TYPE","STRUCT","END_STRUCT",
            "VAR","VAR_TEMP","END_VAR","VAR_INPUT","END_VAR",
            "VAR_OUTPUT","END_VAR","VAR_IN_OUT","END_VAR","VAR_GLOBAL","END_VAR",
            "VAR_EXTERNAL","END_VAR","CONST","END_CONST","TITLE","VERSION",
            "FUNCTION_BLOCK","END_FUNCTION_BLOCK","FUNCTION","END_FUNCTION",
            "IF","THEN","ELSIF","ELSE","END_IF",
            "FOR","TO","DO","BY","END_FOR",
            "WHILE","END_WHILE","REPEAT","UNTIL","END_REPEAT",
            "CASE","OF","END_CASE","RETURN","EXIT","CONTINUE",
            "AND","OR","XOR","NOT","MOD","DIV",
            "AT","USING","WStringMode","STRINGLength","StringEnd","WStringEnd",
            "VAR_GLOBAL","VAR_TEMP",
        };

    /// <summary>Splits SCL source text into tokens; comments and whitespace are skipped.</summary>
    public static List<SclToken> Tokenize(string src)
    {
        var tokens = new List<SclToken>();
        // Null or empty input gives an empty list instead of an exception.
        if (string.IsNullOrEmpty(src)) return tokens;

        int i = 0;
        int line = 1;

        while (i < src.Length)
        {
            char c = src[i];

            // Line breaks and whitespace
            if (c == '\n') { line++; i++; continue; }
            // A newline is tested before the general whitespace check so that the line count is
            // not lost; a '\r' of a "\r\n" pair is simply skipped here.
            if (char.IsWhiteSpace(c)) { i++; continue; }

            // Comment: (* ... *)
            if (c == '(' && i + 1 < src.Length && src[i + 1] == '*')
            {
                int end = src.IndexOf("*)", i + 2, StringComparison.Ordinal);
                // An unclosed "(*" runs to the end of the source: IndexOf gives -1 and end becomes
                // src.Length.
                end = end < 0 ? src.Length : end + 2;
                for (int j = i; j < end; j++) if (src[j] == '\n') line++;
                i = end;
                continue;
            }

            // Comment: // ... to end of line
            if (c == '/' && i + 1 < src.Length && src[i + 1] == '/')
            {
                while (i < src.Length && src[i] != '\n') i++;
                // The '\n' that ends the comment is left in place, so the newline branch counts it
                // on the next pass.
                continue;
            }

            // Comment / pragma: { ... }
            if (c == '{')
            {
                int end = src.IndexOf('}', i + 1);
                // As with "(*", an unclosed '{' swallows the rest of the source.
                end = end < 0 ? src.Length : end + 1;
                for (int j = i; j < end; j++) if (src[j] == '\n') line++;
                i = end;
                continue;
            }

            int start = i;
            // The line is saved before the literal is read, because a string may span lines and
            // its token must carry the line where it starts.
            int startLine = line;

            // String literal: '...' or "..."
            if (c == '\'' || c == '"')
            {
                i++;
                while (i < src.Length)
                {
                    if (src[i] == c)
                    {
                        // A doubled quote is an escaped quote and stays in the literal, so 'it''s'
                        // is one 7-character token; Text keeps the outer quotes and the doubled
                        // quote exactly as written.
                        if (i + 1 < src.Length && src[i + 1] == c) { i += 2; continue; }
                        i++;
                        break;
                    }
                    if (src[i] == '\n') line++;
                    i++;
                }
                tokens.Add(new SclToken(SclTokenKind.String, src.Substring(start, i - start), startLine, start, i - start));
                continue;
            }

            // Address: %I0.0, Q1.2, M10.3
            var m = AddressPattern.Match(src, i);
            // Addresses are tried before numbers and identifiers; without this, "M10.3" would come
            // out as Ident "M10", Symbol ".", Number "3".
            if (m.Success && m.Index == i)
            {
                i += m.Length;
                tokens.Add(new SclToken(SclTokenKind.Address, m.Value, startLine, start, m.Length));
                continue;
            }

            // Number (including 16#FF, 1.5E3); a '..' ends it, so 1..5 is Number, "..", Number
            if (char.IsDigit(c))
            {
                // A sign does not continue a number, so "1.5E-3" becomes "1.5E", "-", "3", while
                // "16#FF" stays a single token.
                while (i < src.Length && (char.IsLetterOrDigit(src[i]) || src[i] == '.' && !(i + 1 < src.Length && src[i + 1] == '.') || src[i] == '#' || src[i] == '_'))
                    i++;
                tokens.Add(new SclToken(SclTokenKind.Number, src.Substring(start, i - start), startLine, start, i - start));
                continue;
            }

            // Identifier / keyword (including #local)
            if (char.IsLetter(c) || c == '_' || c == '#')
            {
                i++;
                while (i < src.Length && (char.IsLetterOrDigit(src[i]) || src[i] == '_'))
                    i++;
                string word = src.Substring(start, i - start);
                // The keyword test uses the whole word, '#' included, so "#IF" is an Ident and
                // "if" is a Keyword.
                var kind = Keywords.Contains(word) ? SclTokenKind.Keyword : SclTokenKind.Ident;
                tokens.Add(new SclToken(kind, word, startLine, start, i - start));
                continue;
            }

            // Two-character operators
            if (i + 1 < src.Length)
            {
                string two = src.Substring(i, 2);
                // Two-character operators are checked before the single-character fallback, so
                // ":=" is one token and not ':' followed by '='.
                if (two == ":=" || two == "<=" || two == ">=" || two == "<>" || two == "**" || two == "=>" || two == "..")
                {
                    i += 2;
                    tokens.Add(new SclToken(SclTokenKind.Symbol, two, startLine, start, 2));
                    continue;
                }
            }

            // Single-character operators and punctuation
            i++;
            // Every other character, including ';' and non-ASCII punctuation, becomes a
            // one-character Symbol token.
            tokens.Add(new SclToken(SclTokenKind.Symbol, c.ToString(), startLine, start, 1));
        }

        return tokens;
    }
}
