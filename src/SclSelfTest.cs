using System;
using System.Collections.Generic;
using System.Linq;

namespace zenrelin.S7Simulator
{
    /// <summary>Checks of the SCL tool chain in this build; each check is one SelfTestItem.</summary>
    internal static class SclSelfTest
    {
        public static SelfTestItem[] RunAll()
        {
            var list = new List<SelfTestItem>();
            Check(list, "SclLexer", () =>
            {
                var t = SclLexer.Tokenize("IF %I0.0 AND #x > 16#0F THEN \"Q\" := 'a'; END_IF; // c");
                string kinds = string.Join(",", t.Select(k => k.Kind.ToString()));
                const string want = "Keyword,Address,Keyword,Ident,Symbol,Number,Keyword,String,Symbol,String,Symbol,Keyword,Symbol";
                if (kinds != want) throw new InvalidOperationException(kinds);
                return t.Count + " tokens";
            });
            Check(list, "SclCompletion", () =>
            {
                var pool = SclCompletion.Build(new List<LogicVar> { new LogicVar { Name = "Speed", Type = LogicVarType.Int, Comment = "rpm" } }, "");
                string fn = SclCompletion.Query(pool, "sq", 5)[0].Display, v = SclCompletion.Query(pool, "pee", 5)[0].Display;
                string word = SclCompletion.CurrentWord("x := Spe", 8, out int start);
                if (fn != "SQRT" || v != "Speed" || word != "Spe" || start != 5 || !SclCompletion.IsInCommentOrString("a // b", 6))
                    throw new InvalidOperationException(fn + "," + v + "," + word + "," + start);
                return pool.Count + " items";
            });
            Check(list, "LogicExpr", () =>
            {
                var rt = new PlcRuntime(new PlcMemory());
                double not1 = new UnaryExpr { Op = "NOT", Operand = C(1) }.Eval(rt), div = B(C(-7), "DIV", C(2)).Eval(rt);
                double cmp = B(B(C(5), ">", C(3)), "AND", C(1)).Eval(rt), lim = new FuncExpr { Name = "LIMIT", Args = { C(0), C(12), C(10) } }.Eval(rt);
                if (not1 != 0 || div != -4 || cmp != 1 || lim != 10) throw new InvalidOperationException(not1 + "," + div + "," + cmp + "," + lim);
                try { B(C(1), "/", C(0)).Eval(rt); }
                catch (LogicRunException ex) { return "NOT 1=0, -7 DIV 2=-4, LIMIT=10, 1/0: " + ex.Message; }
                throw new InvalidOperationException("1/0");
            });
            Check(list, "PlcRuntime", () =>
            {
                var mem = new PlcMemory();
                var rt = Scan(mem, new AssignStmt { Target = Bit("Q0.0"), Value = new VarExpr { Var = Bit("I0.0") } });
                mem.WriteBit(PlcMemory.AreaI, 0, 0, true);
                rt.ScanOnce();
                if (rt.ReadVar(Bit("Q0.0")) != 1) throw new InvalidOperationException("Q0.0 = 0");
                return "I0.0 -> Q0.0";
            });
            Check(list, "TON", () =>
            {
                var rt = Scan(new PlcMemory(), new AssignStmt { Target = Bit("Q0.1"), Value = new FuncExpr { Name = "TON", Args = { new StringExpr { Text = "T1" }, C(1), C(500) } } });
                rt.SetInterval(100);
                for (int i = 0; i < 5; i++) rt.Step();
                double before = rt.ReadVar(Bit("Q0.1"));
                rt.Step();
                if (before != 0 || rt.ReadVar(Bit("Q0.1")) != 1) throw new InvalidOperationException(before + "");
                return "PT 500 ms: Q after 6 cycles of 100 ms";
            });
            Check(list, "LsCompiler", () =>
            {
                var p = LsProject.CreateBlank();
                p.Sections[0].Rungs.Add(LsRung.Make(LsOutput.Make("coil", "Q0.0", 0), LsStage.Single(LsItem.No("I0.0"))));
                p.Sections.Add(new LsSection { Name = "SCL", SclSource = "IF I0.1 THEN\n  Q0.1 := TRUE;\nEND_IF;" });
                var ok = LsCompiler.Compile(p, null);
                if (!ok.Success) throw new InvalidOperationException(string.Join("; ", ok.Errors));
                p.Sections[1].SclSource = "IF I0.1 THEN\n  Q0.1 := Nothing;\nEND_IF;";
                var bad = LsCompiler.Compile(p, null);
                // 梯形图两个梯级占第 1、2 行，SCL 的第 2 行是块内第 4 行
                if (bad.Success || bad.Errors[0].Line != 4) throw new InvalidOperationException(bad.Errors.Count == 0 ? "no error" : bad.Errors[0].ToString());
                return "compiled " + ok.Program.Blocks.Count + " block, error: " + bad.Errors[0];
            });
            return list.ToArray();
        }

        private static ConstExpr C(double v) => new ConstExpr { Value = v };
        private static BinaryExpr B(LogicExpr l, string op, LogicExpr r) => new BinaryExpr { Left = l, Op = op, Right = r };
        private static LogicVar Bit(string addr) => new LogicVar { Name = addr, Address = S7Address.Parse(addr) };

        private static PlcRuntime Scan(PlcMemory mem, LogicStmt stmt)
        {
            var rt = new PlcRuntime(mem);
            rt.SetProgram(new LogicProgram { Vars = new List<LogicVar>(), Body = new BlockStmt { Items = { stmt } } });
            return rt;
        }

        private static void Check(List<SelfTestItem> list, string name, Func<string> run)
        {
            try
            {
                list.Add(new SelfTestItem { Name = name, Passed = true, Detail = run() });
            }
            catch (Exception ex)
            {
                list.Add(new SelfTestItem { Name = name, Passed = false, Detail = ex.Message });
            }
        }
    }
}
