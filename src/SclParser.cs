/*
 * Compiles Structured Text source into a LogicProgram statement tree plus a list of diagnostics. A
 * static Compile builds a fresh parser, and Run tokenizes the text with SclLexer, reads an
 * optional VAR…END_VAR block into local variables, then parses statements until end of input.
 * Statements are parsed by recursive descent into IF, WHILE and assignment nodes, with expressions
 * layered from OR down to primary terms. Names resolve against declared variables first, then
 * against the supplied external variables by key and by name. Errors are never thrown: each is
 * recorded with a line, and parsing resumes at the next semicolon or block keyword. Unknown names
 * become 0 or a shared placeholder variable, and constant-zero operands are folded away as binary
 * nodes are built.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 极简 IEC 61131-3 ST(Structured Text)子集解析器 → LogicProgram AST。
    ///
    /// 覆盖场景:
    ///   指令流 / 控制逻辑风格,直接引用系统全局变量。
    ///   支持: 赋值(:=) IF/THEN/ELSE/ELSIF/END_IF WHILE..DO..END_WHILE
    ///   支持: 算术(+ - * /)比较(= <> > >= < <=)逻辑(AND OR NOT)
    ///   支持: 函数(ABS MIN MAX SIN COS TAN SQRT EXPT LOG LN)
    ///   支持: 绝对地址
    ///   未识别的符号自动折算成常量 0,不让编译挂掉。
    /// 不支持: 函数块实例化、结构体、FOR、REPEAT、POINTER、CASE。
    /// </summary>
    internal sealed class SclParser
    {
        readonly string _source;
        /// <summary>
        /// Token list produced in Run; _pos indexes into it and only moves forward through Advance.
        /// </summary>
        List<SclToken> _tokens = null;
        int _pos = 0;
        /// <summary>
        /// Diagnostics are collected here rather than thrown, so a compile returns a result even
        /// for malformed input.
        /// </summary>
        readonly List<LogicDiagnostic> _errors;
        /// <summary>
        /// Names resolved so far, case-insensitive: VAR declarations plus external variables copied
        /// in on first use; it is checked first, so a local declaration shadows an external one
        /// with the same name.
        /// </summary>
        readonly Dictionary<string, LogicVar> _vars;
        /// <summary>
        /// Filled only from the external variables' keys, so source can refer to an external
        /// variable by its key as well as by its name.
        /// </summary>
        readonly Dictionary<string, LogicVar> _byKey;
        /// <summary>
        /// Records which external names the source actually referenced.
        /// </summary>
        readonly HashSet<string> _externalNames;
        readonly Dictionary<string, LogicVar> _externalPool;
        readonly Dictionary<string, LogicVar> _externalByKey;
        readonly LogicProgram _program;
        /// <summary>
        /// Created lazily by Dummy; there is one instance per parser, so ParsePrimary can recognise
        /// it by reference.
        /// </summary>
        LogicVar _dummy = null;

        /// <summary>
        /// Names that parse as function calls, matched case-insensitively and only when directly
        /// followed by '('.
        /// </summary>
        internal static readonly HashSet<string> FunctionNames = new HashSet<string>(new[]
        {
            "ABS", "MIN", "MAX", "SIN", "COS", "TAN", "SQRT", "EXPT",
            "LOG", "LN", "NEG"
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Externals are indexed by name and by key; a later entry with a duplicate name or key
        /// replaces the earlier one. A null source is treated as empty text.
        /// </summary>
        SclParser(string source, List<LogicVar> externalVars)
        {
            _source = source ?? "";
            _errors = new List<LogicDiagnostic>();
            _vars = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
            _byKey = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
            _externalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _externalPool = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
            _externalByKey = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
            _program = new LogicProgram();
            _program.Language = "ST";
            if (externalVars != null)
            {
                foreach (var v in externalVars)
                {
                    _externalPool[v.Name] = v;
                    _byKey[v.Key] = v;
                }
            }
        }

        /// <summary>
        /// Each call builds a fresh parser, so no variables, errors or placeholder carry over
        /// between compilations.
        /// </summary>
        public static LogicCompileResult Compile(string source)
        {
            var p = new SclParser(source, null);
            return p.Run();
        }

        public static LogicCompileResult Compile(string source, List<LogicVar> externalVars)
        {
            var p = new SclParser(source, externalVars);
            return p.Run();
        }

        /// <summary>
        /// Tokens and the cursor are reset first; the optional VAR block is parsed before any
        /// statement, so declarations are already in _vars when statement names are resolved.
        /// </summary>
        LogicCompileResult Run()
        {
            _tokens = new SclLexer(_source).Tokenize();
            _pos = 0;
            // 顶层 VAR ... END_VAR 可选
            if (MatchKeyword("VAR"))
            {
                ParseVarSection();
                ExpectKeyword("END_VAR");
            }
            MatchKeyword("BEGIN");
            // 语句
            int safety = 0;
            while (!AtEnd)
            {
                safety++;
                // Caps statement iterations at 5,000,000 as a guard against a loop that stops
                // consuming tokens; reaching the cap records an error and returns what was parsed
                // so far.
                if (safety > 5_000_000)
                {
                    Error(0, "ST 编译失败：语句过多");
                    break;
                }
                var s = ParseStatement();
                if (s != null) _program.Statements.Add(s);
                // Lets an END after any statement be skipped without an error.
                MatchKeyword("END"); // 可选
            }
            return new LogicCompileResult(_program, _errors);
        }

        // -------- 辅助 --------

        bool AtEnd => Current.Kind == SclTokenKind.EOF;
        SclToken Current => _pos < _tokens.Count ? _tokens[_pos] : new SclToken(SclTokenKind.EOF, "", 0);
        SclToken Peek(int offset) { int i = _pos + offset; return i < _tokens.Count ? _tokens[i] : new SclToken(SclTokenKind.EOF, "", 0); }
        void Advance() { if (_pos < _tokens.Count) _pos++; }
        bool IsKeyword(string word) => Current.Kind == SclTokenKind.Keyword && string.Equals(Current.Text, word, StringComparison.OrdinalIgnoreCase);
        bool IsSymbol(string text) => Current.Kind == SclTokenKind.Symbol && Current.Text == text;

        bool MatchKeyword(string word) { if (IsKeyword(word)) { Advance(); return true; } return false; }
        bool MatchSymbol(string text) { if (IsSymbol(text)) { Advance(); return true; } return false; }

        /// <summary>
        /// On a mismatch the error is logged and input is skipped to the next semicolon or block
        /// keyword; callers carry on regardless of the false result.
        /// </summary>
        bool ExpectKeyword(string word)
        {
            if (IsKeyword(word)) { Advance(); return true; }
            Error(Current.Line, $"ST: 缺少关键字“{word}”");
            SkipToSemicolon();
            return false;
        }

        /// <summary>
        /// Unlike SkipToSemicolon, this recovery does not stop at END_IF, ELSE or similar keywords,
        /// only at ';', END_VAR, BEGIN or end of input.
        /// </summary>
        bool ExpectSymbol(string text)
        {
            if (IsSymbol(text)) { Advance(); return true; }
            Error(Current.Line, $"ST: 缺少符号“{text}”");
            // 跳过到这一段结束
            while (!AtEnd && !IsSymbol(";") && !IsKeyword("END_VAR") && !IsKeyword("BEGIN"))
                Advance();
            if (IsSymbol(";")) Advance();
            return false;
        }

        void Error(int line, string message)
        {
            _errors.Add(new LogicDiagnostic(line, message));
        }

        // -------- VAR section --------

        void ParseVarSection()
        {
            // VAR name1, name2 : TYPE;  or VAR AT %MW10 name : INT;
            while (!AtEnd && !IsKeyword("END_VAR") && !IsKeyword("BEGIN"))
            {
                // 孤立 ';' 直接跳过,防止死循环
                if (IsSymbol(";")) { Advance(); continue; }
                // 多名声明
                var names = new List<string>();
                // Every pass through this inner loop ends at one of the breaks below, so a single
                // name is taken per pass of the outer loop.
                int nameCount = 0;
                while (nameCount++ < 256)
                {
                    if (!(IsKeyword("VAR") || IsKeyword("BEGIN") || IsKeyword("END_VAR")))
                    {
                        // Absolute-address tokens are accepted as names too, so an address can be
                        // declared like an identifier.
                        if (Current.Kind == SclTokenKind.Identifier || Current.Kind == SclTokenKind.AbsoluteDevice)
                        {
                            names.Add(Current.Text.Trim());
                            Advance();
                        }
                        else
                        {
                            Error(Current.Line, $"ST: 变量名需要标识符，但找到“{Current.Text}”");
                            SkipToSemicolon();
                            break;
                        }
                    }
                    else
                    {
                        Error(Current.Line, $"ST: VAR 段中不能直接用“{Current.Text}”");
                        SkipToSemicolon();
                        break;
                    }
                    // 跳过冒号取类型；声明的名字各得一个自己的变量
                    if (IsSymbol(":")) Advance();
                    // The type is read from the current token before the skip below advances past
                    // it, so this step must stay ahead of that Advance; redeclaring a name
                    // replaces the earlier variable.
                    foreach (var n in names) _vars[n] = new LogicVar(n, "", LsCompiler.ParseLocalType(Current.Text), "");
                    // 跳过类型(到下一个分号)
                    if (IsKeyword("BOOL") || IsKeyword("INT") || IsKeyword("REAL") || IsKeyword("SINT") || IsKeyword("WORD") || IsKeyword("DINT") ||
                        IsKeyword("LREAL") || IsKeyword("TIME") || IsKeyword("DATE") || IsKeyword("TOD") ||
                        IsSymbol("[") || Current.Kind == SclTokenKind.Identifier)
                    {
                        Advance();
                    }
                    // Example: in 'X : INT Y : BOOL;' the missing ';' causes Y to be skipped, then
                    // the outer loop reports ':' as a non-identifier and skips to the semicolon.
                    if (!MatchSymbol(";"))
                    {
                        // 没有分号也往前走一个(防止死循环)
                        Advance();
                        if (!MatchSymbol(";")) break;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Stops at a block keyword without consuming it, so the enclosing IF or WHILE parser still
        /// finds its terminator; only a ';' is consumed. The 4096-token bound limits a single
        /// recovery.
        /// </summary>
        void SkipToSemicolon()
        {
            int c = 0;
            while (c++ < 4096 && !AtEnd && !IsSymbol(";") && !IsKeyword("END_IF") && !IsKeyword("END_WHILE") && !IsKeyword("ELSIF") && !IsKeyword("ELSE") && !IsKeyword("END"))
                Advance();
            MatchSymbol(";");
        }

        // -------- 语句 --------

        LogicStmt ParseStatement()
        {
            // IF ... END_IF
            if (IsKeyword("IF"))
            {
                Advance();
                return ParseIf();
            }
            // WHILE ... END_WHILE
            if (IsKeyword("WHILE"))
            {
                // The body stops at END_WHILE, which is left for ExpectKeyword to match; a missing
                // DO or END_WHILE is logged and recovered from, but the loop node is still
                // returned.
                Advance();
                var cond = ParseExpr();
                ExpectKeyword("DO");
                var body = ParseStatementList("END_WHILE");
                ExpectKeyword("END_WHILE");
                return new LogicWhile { Cond = cond, Body = body, Line = Current.Line };
            }
            // SBR / SBE 直接忽略
            if (Current.Kind == SclTokenKind.Identifier && (Current.Text.Equals("SBR", StringComparison.OrdinalIgnoreCase) || Current.Text.Equals("SBE", StringComparison.OrdinalIgnoreCase)))
            {
                // Returning null makes callers drop the statement; only this one identifier is
                // consumed.
                Advance();
                return null;
            }
            // 赋值: id := expr;
            return ParseAssign();
        }

        LogicStmt ParseAssign()
        {
            int line = Current.Line;
            // The target is parsed as a full expression; an undeclared name followed by ':=' comes
            // back as the shared placeholder variable, so 'Foo := 5;' with no Foo assigns to
            // ~ST_DUMMY~ instead of failing.
            var target = ParseExpr(); // 支持 var := ... 或 var[idx] := ...
            if (!IsSymbol(":="))
            {
                // The statement is dropped: the error is logged and input is skipped to the next
                // ';' or block keyword.
                Error(line, "ST: 赋值语句缺少“:=”");
                SkipToSemicolon();
                return null;
            }
            Advance(); // :=
            var right = ParseExpr();
            // The trailing semicolon is optional.
            MatchSymbol(";");
            LogicStmt a;
            // Any other left side, such as 'A + B' or a constant, is reported and yields no
            // statement.
            if (target is LogicVarExpr lv) a = new LogicAssign { Target = lv.Var, Value = right, Line = line };
            else if (target is LogicFuncExpr fe && (fe.Callee is LogicVarExpr || fe.Callee is LogicFuncExpr))
            {
                // 特殊写法 var[idx] := ... -> LogicArrayAssign
                var tv = fe.Callee is LogicVarExpr vv ? vv : null;
                // A call form with no arguments uses constant 0 as the index.
                if (tv != null) a = new LogicArrayAssign { Target = tv.Var, Value = right, Line = line, Index = fe.Args.Count > 0 ? fe.Args[0] : Const(0, line) };
                else { Error(line, "ST: 左侧不是可赋值的变量"); return null; }
            }
            else { Error(line, "ST: 左侧不是可赋值的变量"); return null; }
            return a;
        }

        LogicStmt ParseIf()
        {
            // Cond
            var cond = ParseExpr();
            // Taken after the condition, so this is the line of the token that follows it,
            // normally THEN.
            int line = Current.Line;
            ExpectKeyword("THEN");
            var body = ParseStatementList("ELSIF", "ELSE", "END_IF");
            var stmt = new LogicIf { Cond = cond, Body = body, Line = line, HoldTerminator = "END_IF" };
            while (true)
            {
                // ELSIF clauses repeat until neither ELSIF nor ELSE follows; ELSE matches its own
                // END_IF and ends the loop, and otherwise END_IF is expected directly.
                if (MatchKeyword("ELSIF"))
                {
                    var cond2 = ParseExpr();
                    ExpectKeyword("THEN");
                    var body2 = ParseStatementList("ELSIF", "ELSE", "END_IF");
                    stmt.ElseIfs.Add(new LogicIf.ElseIfClause { Cond = cond2, Body = body2 });
                    continue;
                }
                if (MatchKeyword("ELSE"))
                {
                    var elseBody = ParseStatementList("END_IF");
                    ExpectKeyword("END_IF");
                    stmt.ElseBody = elseBody;
                    break;
                }
                ExpectKeyword("END_IF");
                break;
            }
            return stmt;
        }

        /// <summary>
        /// Stop words are left unconsumed for the caller to match; reaching end of input also ends
        /// the list, leaving the caller's Expect call to report the missing terminator.
        /// </summary>
        List<LogicStmt> ParseStatementList(params string[] stopWords)
        {
            var list = new List<LogicStmt>();
            while (!AtEnd)
            {
                bool stop = false;
                foreach (var w in stopWords)
                    if (IsKeyword(w)) { stop = true; break; }
                if (stop) break;
                var s = ParseStatement();
                if (s != null) list.Add(s);
            }
            return list;
        }

        // -------- 表达式 --------

        LogicExpr ParseExpr()
        {
            // Precedence runs from loosest to tightest: OR, AND, comparisons, + and -, * and /,
            // unary, primary. Each level loops, so operators associate to the left; for example,
            // 'A - B - C' becomes (A - B) - C.
            var expr = ParseOr();
            // The fallback guarantees callers a non-null expression, constant 0.
            if (expr == null)
            {
                Error(Current.Line, $"ST: 表达式语法错误，找到“{Current.Text}”");
                SkipToSemicolon();
                return Const(0, Current.Line);
            }
            return expr;
        }

        LogicExpr ParseOr()
        {
            var left = ParseAnd();
            while (MatchKeyword("OR"))
            {
                var right = ParseAnd();
                left = MakeBinary("OR", left, right, Current.Line);
            }
            return left;
        }

        LogicExpr ParseAnd()
        {
            var left = ParseCompare();
            // '&' counts as AND only when the lexer gives it the Keyword kind.
            while (MatchKeyword("AND") || MatchKeyword("&"))
            {
                var right = ParseCompare();
                left = MakeBinary("AND", left, right, Current.Line);
            }
            return left;
        }

        LogicExpr ParseCompare()
        {
            var left = ParseAdd();
            // Comparisons chain left to right like arithmetic: 'A < B < C' becomes (A < B) < C.
            while (MatchSymbol("=") || MatchSymbol("<>") || MatchSymbol(">=") || MatchSymbol("<=") || MatchSymbol(">") || MatchSymbol("<"))
            {
                // The Match call has already advanced, so the operator is the previous token's
                // text.
                string op = _tokens[_pos - 1].Text;
                var right = ParseAdd();
                left = MakeBinary(op, left, right, Current.Line);
            }
            return left;
        }

        LogicExpr ParseAdd()
        {
            var left = ParseMul();
            while (MatchSymbol("+") || MatchSymbol("-"))
            {
                string op = _tokens[_pos - 1].Text;
                var right = ParseMul();
                left = MakeBinary(op, left, right, Current.Line);
            }
            return left;
        }

        LogicExpr ParseMul()
        {
            var left = ParseUnary();
            while (MatchSymbol("*") || MatchSymbol("/"))
            {
                string op = _tokens[_pos - 1].Text;
                var right = ParseUnary();
                left = MakeBinary(op, left, right, Current.Line);
            }
            return left;
        }

        LogicExpr ParseUnary()
        {
            // Unary operators bind tighter than every binary one: 'NOT A AND B' is (NOT A) AND B
            // and '-A * B' is (-A) * B; recursion allows stacking, as in 'NOT NOT X'.
            if (MatchKeyword("NOT") || MatchSymbol("!"))
            {
                var inner = ParseUnary();
                return new LogicUnaryExpr { Op = "NOT", Operand = inner, Line = Current.Line };
            }
            if (MatchSymbol("-"))
            {
                var inner = ParseUnary();
                return new LogicUnaryExpr { Op = "-", Operand = inner, Line = Current.Line };
            }
            // Unary plus adds no node.
            if (MatchSymbol("+")) return ParseUnary();
            return ParsePrimary();
        }

        LogicExpr ParsePrimary()
        {
            if (Current.Kind == SclTokenKind.Number)
            {
                var numTok = Current;
                Advance();
                return Const(SclLexer.ParseNumber(numTok.Text), numTok.Line);
            }
            if (IsKeyword("TRUE"))
            {
                Advance();
                // TRUE becomes constant 1 and FALSE constant 0; a '#' symbol directly after TRUE
                // is consumed.
                var e = Const(1, Current.Line);
                if (Current is var cur) { if (cur.Kind == SclTokenKind.Symbol && cur.Text == "#") Advance(); }
                return e;
            }
            if (IsKeyword("FALSE"))
            {
                Advance();
                return Const(0, Current.Line);
            }
            if (Current.Kind == SclTokenKind.String || Current.Kind == SclTokenKind.HexNumber)
            {
                string s = Current.Text;
                long v;
                // String and hex tokens are read as hexadecimal digits, so text '1F' becomes 31;
                // text that does not parse as hex becomes 0. Either way the token is consumed.
                if (long.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out v))
                { Advance(); return Const(v, Current.Line); }
                Advance();
                return Const(0, Current.Line);
            }
            if (MatchSymbol("("))
            {
                // Parentheses only group: the inner expression is returned with no extra node.
                var inner = ParseExpr();
                ExpectSymbol(")");
                return inner;
            }
            if (Current.Kind == SclTokenKind.Identifier || Current.Kind == SclTokenKind.AbsoluteDevice)
            {
                // 函数调用?
                if (Peek(1).Kind == SclTokenKind.Symbol && Peek(1).Text == "(" && FunctionNames.Contains(Current.Text.Trim()))
                {
                    return ParseFunc();
                }
                var tok = Current;
                Advance();
                // 未识别的符号读作常量 0；后跟 := 的赋值目标仍是占位变量
                var rv = ResolveRef(tok, false);
                // Example: with X declared and Foo unknown, 'X + Foo' reads Foo as 0, and
                // MakeBinary folds the sum to plain X.
                return rv == _dummy && !IsSymbol(":=") ? Const(0, tok.Line) : new LogicVarExpr { Var = rv, Line = tok.Line };
            }
            // 关键字不该走到这里，直接忽略
            Advance();
            return Const(0, Current.Line);
        }

        LogicExpr ParseFunc()
        {
            // The name is upper-cased; the argument count is not checked, and an empty list is
            // allowed, so 'MAX(A, B, C)' keeps three arguments.
            string name = Current.Text.ToUpperInvariant();
            Advance(); // name
            ExpectSymbol("(");
            var args = new List<LogicExpr>();
            if (!IsSymbol(")"))
            {
                var a = ParseExpr();
                args.Add(a);
                while (MatchSymbol(","))
                {
                    var b = ParseExpr();
                    args.Add(b);
                }
            }
            ExpectSymbol(")");
            return new LogicFuncExpr { Name = name, Args = args, Line = Current.Line, Callee = null };
        }

        static LogicExpr Const(double v, int line) => new LogicConstExpr { Value = v, Line = line };
        /// <summary>
        /// Folds only when an operand is the constant zero: x+0 and 0+x give x, and x-0 gives x
        /// while 0-x is kept. x*0, 0*x and AND with a zero give constant 0, with the other operand
        /// dropped from the tree. OR with a zero gives the other operand. '/' and comparisons
        /// always build a node.
        /// </summary>
        static LogicExpr MakeBinary(string op, LogicExpr left, LogicExpr right, int line)
        {
            if (op == "+")
            {
                if (left.IsConstZero) return right;
                if (right.IsConstZero) return left;
            }
            else if (op == "-")
            {
                if (right.IsConstZero) return left;
            }
            else if (op == "*" || op == "AND")
            {
                if (left.IsConstZero || right.IsConstZero) return Const(0, line);
            }
            else if (op == "OR")
            {
                if (left.IsConstZero) return right;
                if (right.IsConstZero) return left;
            }
            return new LogicBinaryExpr { Op = op, Left = left, Right = right, Line = line };
        }

        /// <summary>
        /// Lookup runs on trimmed text, case-insensitive: resolved or declared names, then external
        /// keys, then external names. An external found by name is cached in _vars, so later
        /// lookups hit the first dictionary. Anything else maps to the shared placeholder.
        /// </summary>
        LogicVar ResolveRef(SclToken t, bool isTarget)
        {
            string raw = t.Text.Trim();
            LogicVar existing;
            // 已被解析过的变量 -> 直接返回
            if (_vars.TryGetValue(raw, out existing)) return existing;
            if (_byKey.TryGetValue(raw, out existing)) return existing;
            if (_externalPool.TryGetValue(raw, out existing))
            {
                _externalNames.Add(raw);
                _vars[raw] = existing;
                return existing;
            }
            // 未识别的符号
            return Dummy();
        }

        /// <summary>
        /// A Bool-typed placeholder created on first need and reused for every unknown name.
        /// </summary>
        LogicVar Dummy() => _dummy ?? (_dummy = new LogicVar("~ST_DUMMY~", "", LogicVarType.Bool, ""));
    }
}
