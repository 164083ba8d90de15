/*
 * Turns an XML statement tree into Structured Text source lines. Render gathers the statements
 * under each StructuredBody child and sorts them by their numeric localId. It then hands each one
 * to Append, which picks the output form by the element's local name. Append recurses for branch
 * blocks, CASE entries and loop bodies. Operand and expression text comes from LogicParser, and
 * free text goes through Tidy, which evens out spacing around keywords and operators. No state
 * outlives a call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// StructuredText 节点树 → IEC ST 源码文本（写回编辑器用）。
    /// 把级联扁平成一句多行表达式逐行写（含 ST 操作符优先级括号，圆括号文本不丢）；
    /// IF/ELSIF/ELSE、CASE、FOR/WHILE/REPEAT 写成 ST 控制语句。
    /// 语句按 localId 稳定排序，多语句顺序确定可往返。
    /// </summary>
    internal static class SclSourceRenderer
    {
        public static string Render(XElement structuredText)
        {
            // A null tree gives an empty string rather than an exception.
            if (structuredText == null) return "";

            System.Collections.Generic.List<XElement> stmts = new System.Collections.Generic.List<XElement>();
            foreach (XElement child in structuredText.Elements())
            {
                // Names are compared without their namespace, so a body in any XML namespace
                // matches. Children with other names contribute nothing.
                if (Local(child.Name.ToString()) == "StructuredBody")
                    stmts.AddRange(child.Elements().Where(e => Local(e.Name.ToString()) != "commonObjects"));
            }
            // Statements without a localId get int.MaxValue and sort last. OrderBy is stable, so
            // equal keys keep document order; ids 3, none, 1 come out as 1, 3, none.
            stmts = stmts.OrderBy(s => Num(s, int.MaxValue)).ToList();

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < stmts.Count; i++)
            {
                Append(stmts[i], sb);
                // This guarantees that the next statement starts on a fresh line. While nothing
                // has been written yet, no newline is added.
                if (sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.Append("\n");
            }
            string r = sb.ToString();
            // TrimEnd removes every trailing newline, so the result never ends with one.
            return r.EndsWith("\n") ? r.TrimEnd('\n') : r;
        }

        // ------------------------------------------------------------
        // 递归写一个 ST 语句
        // ------------------------------------------------------------
        private static void Append(XElement el, StringBuilder sb)
        {
            // Cases match on this namespace-free name. Anything unmatched falls through to default
            // as tidied raw text.
            string name = Local(el.Name.ToString());
                       switch (name)
            {
                case "A":
                case "Assign":
                    {
                        XElement t = el.Element(el.Name.Namespace + "Target");
                        XElement v = el.Element(el.Name.Namespace + "Value");
                        // If Target or Value is missing, the assignment writes nothing at all, not
                        // even a newline.
                        if (t != null && v != null)
                        { LogicParser.OperandToStOpd(t, sb); sb.Append(" := "); LogicParser.OperandToSt(v, sb); sb.Append(";\n"); }
                        break;
                    }
                // The first letter of the element name picks the value: S/Set write ":= TRUE;" and
                // R/Reset write ":= FALSE;". A missing Target is written as "?".
                case "S":
                case "Set":
                case "R":
                case "Reset":
                    { XElement t = el.Element(el.Name.Namespace + "Target"); sb.Append(t != null ? LogicParser.OperandToSt(t.Value) : "?"); sb.Append(name[0] == 'S' ? " := TRUE;\n" : " := FALSE;\n"); break; }
                case "BLOCK":
                case "Command":
                    {
                        // 块引用节点：类型名是一个已收集 POU 的名字时写成调用，否则按不透明块当 no-op。
                        XElement blkType = el.Element(el.Name.Namespace + "Type");
                        // The Type element's name attribute wins; otherwise its trimmed text is
                        // used.
                        string pouName = blkType != null ? blkType.Attribute("name") != null ? blkType.Attribute("name").Value : S7RegionResolver.Trim(blkType.Value) : null;
                        if (!string.IsNullOrEmpty(pouName) && LogicParser.IsPou(pouName))
                            sb.Append(pouName + "();\n");
                        break;
                    }
                case "Call":
                    // Only InputParameters are written inside the parentheses, so a call comes out
                    // as "Inst(a, b);".
                    AppendAccess(el, sb);                       // InstanceName / CalledObject 节点，原样写出
                    sb.Append("(");
                    AppendParams(el.Element(el.Name.Namespace + "InputParameters"), sb);
                    sb.Append(");\n");
                    break;
                case "IF":
                    {
                        // Conditions and Blocks pair up by index. With 2 conditions and 3 blocks
                        // the output is IF c0 THEN b0 ELSIF c1 THEN b1 ELSE b2 END_IF.
                        List<XElement> conds = el.Elements(el.Name.Namespace + "Condition").ToList();
                        List<XElement> blks = el.Elements(el.Name.Namespace + "Block").ToList();
                        for (int i = 0; i < conds.Count; i++)
                        {
                            sb.Append(i == 0 ? "IF " : "ELSIF ");
                            LogicParser.OperandToSt(conds[i], sb);
                            sb.Append(" THEN\n");
                            // A condition without a matching block gets an empty branch.
                            if (i < blks.Count) Append(blks[i], sb);
                        }
                        // ELSE appears only when there are more blocks than conditions, and it
                        // takes the last block.
                        if (blks.Count > conds.Count) { sb.Append("ELSE\n"); Append(blks[blks.Count - 1], sb); }
                        sb.Append("END_IF;\n");
                        break;
                    }
                case "Block":
                    // 分支块里的 ST 本体是裸文本；原样透传会少最后分号，
                    // 导致下游 ST 校验报 `expected SEMI`。
                    {
                        // A self-closing block writes nothing.
                        if (el.IsEmpty) break;
                        string txt = Tidy(el.Value);
                        // Tidy has already stripped trailing semicolons, so exactly one is put
                        // back: "x := 1;;" becomes "x := 1;".
                        if (txt.Length > 0 && !txt.EndsWith(";", StringComparison.Ordinal)) txt += ";";
                        if (txt.Length > 0)
                        {
                            sb.Append(txt);
                            if (txt[txt.Length - 1] != '\n') sb.Append('\n');
                        }
                        break;
                    }
                case "CASE":
                    {
                        // The selector comes from Expression, falling back to Discriminant. If
                        // neither exists, the literal 0 is written.
                        XElement discr = el.Element(el.Name.Namespace + "Expression");
                        if (discr == null) discr = el.Element(el.Name.Namespace + "Discriminant");
                        sb.Append("CASE "); if (discr != null) LogicParser.OperandToSt(discr, sb); else sb.Append("0"); sb.Append(" OF\n");
                        List<XElement> outs = el.Element(el.Name.Namespace + "OutVariables") != null ? el.Element(el.Name.Namespace + "OutVariables").Elements().Where(e => Local(e.Name.ToString()) != "commonObjects").ToList() : new List<XElement>();
                        // Statements 在 OutVariables 之前；若另有直接子节点也并入（按序渲染）
                        List<XElement> pre = el.Element(el.Name.Namespace + "Statements") != null ? el.Element(el.Name.Namespace + "Statements").Elements().Where(e => Local(e.Name.ToString()) != "commonObjects").ToList() : new List<XElement>();
                        // Entries are ordered as Statements children, then OutVariables children,
                        // then the remaining direct children (not those two containers), each in
                        // document order.
                        List<XElement> blk = el.Elements().Where(e => Local(e.Name.ToString()) != "commonObjects" && Local(e.Name.ToString()) != "Type" && Local(e.Name.ToString()) != "Statements" && Local(e.Name.ToString()) != "OutVariables" && e != discr).ToList();
                        // Filtering out discr by reference keeps the selector from also being
                        // rendered as a branch.
                        List<XElement> all = new List<XElement>(pre); all.AddRange(outs); all.AddRange(blk);
                        for (int i = 0; i < all.Count; i++) {
                            // Only the first line of each entry is indented. Multi-line output
                            // from a recursive Append keeps its own line starts.
                            sb.Append("    ");
                            // Only entries that carry a localId and have both Target and Value
                            // take the inline form, a branch labelled with the target: "t: t := v;".
                            // All others recurse through Append.
                            XElement t = all[i].Attribute("localId") != null ? all[i].Element(el.Name.Namespace + "Target") : null;
                            XElement v = all[i].Attribute("localId") != null ? all[i].Element(el.Name.Namespace + "Value") : null;
                            if (t != null && v != null) { LogicParser.OperandToSt(t, sb); sb.Append(": "); LogicParser.OperandToStOpd(t, sb); sb.Append(" := "); LogicParser.OperandToSt(v, sb); sb.Append(";\n"); }
                            else Append(all[i], sb);
                        }
                        // Because END_CASE is indented by four spaces, nested output follows the
                        // entry indentation.
                        sb.Append("    END_CASE;\n"); break;
                    }
                case "FOR":
                case "WHILE":
                case "REPEAT":
                    {
                        // kw always equals name here, since only these three cases reach this
                        // block.
                        string kw = name == "FOR" ? "FOR" : name == "WHILE" ? "WHILE" : "REPEAT";
                        XElement v = el.Element(el.Name.Namespace + "Variable");
                        XElement f = el.Element(el.Name.Namespace + "From");
                        XElement to = el.Element(el.Name.Namespace + "To");
                        XElement by = el.Element(el.Name.Namespace + "By");
                        XElement cond = el.Element(el.Name.Namespace + "Condition");
                        XElement body = el.Element(el.Name.Namespace + "Body");
                        sb.Append(kw);
                        if (name == "FOR")
                        {
                            sb.Append(" ");
                            // The loop variable is written as raw element text, not through
                            // LogicParser.
                            if (v != null) sb.Append(v.Value).Append(" := ");
                            if (f != null) LogicParser.OperandToSt(f, sb);
                            sb.Append(" TO ");
                            if (to != null) LogicParser.OperandToSt(to, sb);
                            // BY is written only when a By element exists, e.g. "FOR i := 1 TO 10
                            // BY 2".
                            if (by != null) { sb.Append(" BY "); LogicParser.OperandToSt(by, sb); }
                        }
                        else if (name == "WHILE")
                        {
                            sb.Append(" ");
                            if (cond != null) LogicParser.OperandToSt(cond, sb);
                        }
                        // FOR and WHILE headers end with " DO". REPEAT ends its line directly,
                        // because its condition follows the body.
                        sb.Append(name == "REPEAT" ? "\n" : " DO\n");
                        // A Body element takes precedence. Otherwise each non-commonObjects child
                        // of Statements is rendered in order.
                        if (body != null) Append(body, sb);
                        else if (el.Element(el.Name.Namespace + "Statements") != null)
                        { foreach (XElement s in el.Element(el.Name.Namespace + "Statements").Elements().Where(e => Local(e.Name.ToString()) != "commonObjects")) Append(s, sb); }
                        // If Condition is missing, a bare "UNTIL " line is written.
                        if (name == "REPEAT")
                        {
                            sb.Append("UNTIL ");
                            if (cond != null) LogicParser.OperandToSt(cond, sb);
                            sb.Append("\n");
                        }
                        // This produces END_FOR;, END_WHILE; or END_REPEAT;.
                        sb.Append("END_").Append(kw).Append(";\n");
                        break;
                    }
                // Output needs both TriggeredVariableQualifier and RegistryOperand. A qualifier
                // value of "0" writes TRUE; any other or absent value writes FALSE.
                case "Contact":
                    { XElement tq = el.Element(el.Name.Namespace + "TriggeredVariableQualifier"); if (tq != null) { XElement v = tq.Element(el.Name.Namespace + "RegistryOperand"); if (v != null) { sb.Append(LogicParser.OperandToSt(v.Value)); sb.Append(tq.Attribute("value") != null && tq.Attribute("value").Value == "0" ? " := TRUE;\n" : " := FALSE;\n"); } } break; }
                // The qualifier is read from its name attribute, else its text. "Reset" writes
                // FALSE, while "Set", anything else or no qualifier writes TRUE.
                case "Coil":
                    { XElement q = el.Element(el.Name.Namespace + "Qualifier"); string qv = q != null ? q.Attribute("name") != null ? q.Attribute("name").Value : q.Value : null; XElement v = el.Element(el.Name.Namespace + "TriggeredVariableQualifier") != null ? el.Element(el.Name.Namespace + "TriggeredVariableQualifier").Element(el.Name.Namespace + "RegistryOperand") : null; if (v != null) { sb.Append(LogicParser.OperandToSt(v.Value)); sb.Append(qv == "Set" ? " := TRUE;\n" : qv == "Reset" ? " := FALSE;\n" : " := TRUE;\n"); } break; }
                case "Variable":
                case "ConnectionPointOut":
                case "ConnectionPointIn":
                    // 变量声明节点或条件裸操作数（如 IF(x)）→ 操作数文本原样输出
                    { LogicParser.OperandToSt(el, sb); break; }
                // The newline is written even when the text is empty, so an empty unknown element
                // leaves a blank line.
                default:
                    { string txt = Tidy(el.Value); if (txt.Length > 0) sb.Append(txt).Append(";"); sb.Append("\n"); break; }
            }
        }

        // Call 节点的实例名/块名：参数子节点之外的文本原样写出
        private static void AppendAccess(XElement el, StringBuilder sb)
        {
            // A self-closing Call has no name text, so the literal DbInstance_Source is written.
            if (el.IsEmpty) { sb.Append("DbInstance_Source"); return; }
            int start = sb.Length;
            foreach (XElement child in el.Elements())
            {
                string childName = Local(child.Name.ToString());
                // Parameter containers are skipped. The text of the remaining children is joined
                // with no separator.
                if (childName == "InputParameters" || childName == "OutputParameters") continue;
                string txt = Tidy(child.Value);
                if (!string.IsNullOrEmpty(txt)) sb.Append(txt);
            }
            // The element's own text is used only when it has no child elements at all.
            if (sb.Length == start && !el.HasElements)
            {
                string txt = Tidy(el.Value);
                if (!string.IsNullOrEmpty(txt)) sb.Append(txt);
            }
            // If both sources produced nothing, the same literal default name is used.
            if (sb.Length == start) sb.Append("DbInstance_Source");
        }

        // 调用参数：InputParameters 的每个 Parameter 写进括号，逗号分隔
        private static void AppendParams(XElement p, StringBuilder sb)
        {
            if (p == null) return;
            bool first = true;
            foreach (XElement param in p.Elements())
            {
                // Only Parameter children count, and their names are not written, so arguments are
                // positional.
                if (Local(param.Name.ToString()) != "Parameter") continue;
                XElement exprEl = param.Element(param.Name.Namespace + "Expression");
                // Without an Expression child, the first non-commonObjects child is used. A
                // parameter with no child is skipped and adds no comma.
                if (exprEl == null) { exprEl = param.Elements().FirstOrDefault(e => Local(e.Name.ToString()) != "commonObjects"); }
                if (exprEl != null) { if (!first) sb.Append(", "); LogicParser.OperandToSt(exprEl, sb); first = false; }
            }
        }

        private static string Tidy(string raw)
        {
            // TrimEnd removes every trailing semicolon; callers add one back where needed.
            raw = raw.Trim().TrimEnd(';').Trim();
            // NOT 紧跟非标识符字符时补空格
            int prev = 0;
            // The loop repeats until the length stops changing. "NOT(a)" becomes " NOT (a)", and
            // after the inserted space the pattern no longer matches, so the loop ends.
            while (prev != raw.Length)
            {
                prev = raw.Length;
                raw = System.Text.RegularExpressions.Regex.Replace(raw, "\\bNOT(?![0-9a-zA-Z_\\s])", " NOT ");
            }
            // A whitespace run is shrunk to one space only where the keyword already has
            // whitespace on both sides. A keyword inside a name such as ORDER is not matched.
            foreach (string op in new[] { "OR_ELSE", "ABS_ELSE", "OR", "AND_THEN", "AND", "XOR", "XOR_THEN", "NOT" })
                raw = System.Text.RegularExpressions.Regex.Replace(raw, "\\s+" + op + "\\s+", " " + op + " ");
            // A unary operator or function name directly before a digit gets a space, so "NOT1"
            // becomes "NOT 1"; a name inside an identifier (BASIN1, #LOG2) is left whole.
            raw = System.Text.RegularExpressions.Regex.Replace(raw, "(-|(?<![0-9A-Za-z_#.])(?:" + string.Join("|", new[] { "NOT", "ABS", "SQRT", "LN", "LOG", "EXP", "EXPT", "SIN", "COS", "TAN", "ASIN", "ACOS", "ATAN" }) + "))(?!\\s*\\()(?=\\d)", "$1 ");
            while (raw.Contains("  ")) raw = raw.Replace("  ", " ");
            // The final trim removes the leading space that an initial NOT may have gained.
            return raw.Trim().TrimEnd('\n', '\r').Trim();
        }

        private static string Local(string s)
        {
            // "{ns}Name" yields "Name"; a string with no brace comes back unchanged.
            int i = s.LastIndexOf('}');
            return i >= 0 ? s.Substring(i + 1) : s;
        }

        private static string Attr(XElement el, string name) { return el.Attribute(name) != null ? el.Attribute(name).Value : null; }

        private static int Num(XElement el, int def)
        {
            XAttribute a = el.Attribute("localId");
            // A missing localId returns def. A non-numeric value makes int.Parse throw
            // FormatException, which escapes Render through its OrderBy.
            return a != null ? int.Parse(a.Value, System.Globalization.CultureInfo.InvariantCulture) : def;
        }
    }
}
