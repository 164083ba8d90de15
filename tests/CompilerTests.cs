/*
 * Compiles small ladder and SCL projects with LsCompiler, loads each program into a PlcRuntime and
 * checks what memory holds after one or more scans. Each project starts blank with the test's
 * rungs in its first section, and two Int watch items, Speed at M10 and Result at M12, are the
 * external variables the programs may name. Values written to memory stay between scans, so each
 * Scan call builds on the state the previous one left.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static zenrelin.S7Simulator.Tests.MainWindowServerTests;

namespace zenrelin.S7Simulator.Tests
{
    public class CompilerTests
    {
        static readonly List<LogicVar> Watch = ExternalVars.FromWatchItems(new List<WatchItem>
        {
            new WatchItem { Name = "Speed", Address = "M10", DataType = S7DataType.Int },
            new WatchItem { Name = "Result", Address = "M12", DataType = S7DataType.Int },
        });

        static LsProject Project(params LsRung[] rungs)
        {
            var p = LsProject.CreateBlank();
            p.Sections[0].Rungs = new List<LsRung>(rungs);
            return p;
        }

        static PlcRuntime Run(LsProject p, PlcMemory mem)
        {
            var r = LsCompiler.Compile(p, Watch);
            Assert.True(r.Success, string.Join("\n", r.Errors));
            var rt = new PlcRuntime(mem);
            rt.SetLadderProgram(r.Program);
            return rt;
        }

        /// <summary>
        /// Writes one variable only when set is given, runs a single Step, fails on any runtime
        /// error and returns the value at addr; with set null, inputs from earlier calls stay as
        /// they were.
        /// </summary>
        static double Scan(PlcRuntime rt, string addr, string set = null, double value = 1)
        {
            if (set != null) rt.WriteVar(V(set), value);
            rt.Step();
            rt.GetStatus(out _, out _, out _, out string error);
            Assert.Null(error);
            return rt.ReadVar(V(addr));
        }

        [Fact]
        public void RungWithBranchSpanAndCoilLatches()
        {
            // The rung computes Q0.0 = ((I0.0 OR Q0.0) AND NOT I0.1) OR M0.1, with the span
            // carrying M0.1 around stages 0 and 1.
            var rung = LsRung.Make(LsOutput.Make("coil", "Q0.0", 0), LsStage.Parallel(LsItem.No("I0.0"), LsItem.No("Q0.0")), LsStage.Single(LsItem.Nc("I0.1")));
            rung.Spans = new List<LsSpan> { LsSpan.Make(0, 1, LsItem.No("M0.1")) };
            var rt = Run(Project(rung), new PlcMemory());
            // Trace: I0.0 sets Q0.0; dropping I0.0 keeps it on through its own contact; I0.1
            // breaks the rung; M0.1, with I0.1 still on, bypasses both stages through the span.
            Assert.Equal(1, Scan(rt, "Q0.0", "I0.0"));
            Assert.Equal(1, Scan(rt, "Q0.0", "I0.0", 0));
            Assert.Equal(0, Scan(rt, "Q0.0", "I0.1"));
            Assert.Equal(1, Scan(rt, "Q0.0", "M0.1"));
            // The coil's state is also readable as a probe under the key OutKey builds for rung 0,
            // output 0 of OB1.
            Assert.Equal(1, rt.GetProbes()[LsCompiler.OutKey(0, 0, "OB1/0/")]);
        }

        [Fact]
        public void TimerDrivesTheOutputChainedAfterIt()
        {
            var ton = new LsOutput { T = "call", A = "TON", R = "relay", Args = new List<LsCallArg> { LsCallArg.Make("T", "T1"), LsCallArg.Make("PT", "T#300ms") } };
            var rung = LsRung.Make(ton, LsStage.Single(LsItem.No("I0.2")));
            rung.Chain.Add(LsOutput.Make("coil", "Q0.1", 0));
            var rt = Run(Project(rung), new PlcMemory());
            // With I0.2 held, the 300 ms preset is not reached by the first three Steps and the
            // chained coil comes on at the fourth; releasing I0.2 clears it in the same scan.
            Assert.Equal(0, Scan(rt, "Q0.1", "I0.2"));
            Assert.Equal(0, Scan(rt, "Q0.1"));
            Assert.Equal(0, Scan(rt, "Q0.1"));
            Assert.Equal(1, Scan(rt, "Q0.1"));
            Assert.Equal(0, Scan(rt, "Q0.1", "I0.2", 0));
        }

        [Fact]
        public void FcCallPassesParametersBothWays()
        {
            var fc = LsBlock.Make("Twice", "FC");
            fc.LocalVars = new List<LsLocalVar> { new LsLocalVar("x", "INT", "VAR_INPUT"), new LsLocalVar("y", "INT", "VAR_OUTPUT") };
            // x is bound to Speed and y to Result, so -21 written to M10 comes back as -42 in M12.
            fc.SclSource = "#y := #x * 2;";
            var call = new LsOutput { T = "call", A = "Twice", Args = new List<LsCallArg> { LsCallArg.Make("x", "Speed"), LsCallArg.Make("y", "Result") } };
            var p = Project(LsRung.Make(call, LsStage.Single(LsItem.No("AlwaysTRUE"))));
            p.Blocks = new List<LsBlock> { fc };
            var rt = Run(p, new PlcMemory());
            Assert.Equal(-42, ReadInt(rt, "M12", "M10", -21));
        }

        [Fact]
        public void EachCallOfAnFbTimesWithItsOwnFrame()
        {
            var fb = LsBlock.Make("Delay", "FB");
            fb.LocalVars = new List<LsLocalVar> { new LsLocalVar("in", "BOOL", "VAR_INPUT"), new LsLocalVar("q", "BOOL", "VAR_OUTPUT") };
            var ton = new LsOutput { T = "call", A = "TON", R = "relay", Args = new List<LsCallArg> { LsCallArg.Make("T", "T1"), LsCallArg.Make("PT", "T#300ms") } };
            fb.Rungs.Add(LsRung.Make(ton, LsStage.Single(LsItem.No("#in"))));
            // LsBlock.Make already gives the block one rung, so the timer rung added above is
            // Rungs[1].
            fb.Rungs[1].Chain.Add(LsOutput.Make("coil", "#q", 0));
            LsRung Call(string i, string q) => LsRung.Make(new LsOutput { T = "call", A = "Delay", Args = new List<LsCallArg> { LsCallArg.Make("in", i), LsCallArg.Make("q", q) } }, LsStage.Single(LsItem.No("AlwaysTRUE")));
            // Both calls use the FB's timer named T1, yet only I0.0 is set: Q0.0 comes on at the
            // fourth scan while Q0.1 stays 0, so the calls do not share timer state.
            var p = Project(Call("I0.0", "Q0.0"), Call("I0.1", "Q0.1"));
            p.Blocks = new List<LsBlock> { fb };
            var rt = Run(p, new PlcMemory());
            Assert.Equal(0, Scan(rt, "Q0.0", "I0.0"));
            Assert.Equal(0, Scan(rt, "Q0.0"));
            Assert.Equal(0, Scan(rt, "Q0.0"));
            Assert.Equal(1, Scan(rt, "Q0.0"));
            Assert.Equal(0, Scan(rt, "Q0.1"));
        }

        [Fact]
        public void LrealDataBlockMembersHoldTheirEightByteValue()
        {
            var p = Project();
            // Each LREAL takes eight bytes, so Out starts at offset 8, right after Val.
            p.DataBlocks.Add(new LsDataBlock { Name = "Recipe", Number = 1, Members = new List<LsDbMember> { new LsDbMember { Name = "Val", Type = "LREAL", Offset = 0 }, new LsDbMember { Name = "Out", Type = "LREAL", Offset = 8 } } });
            p.Sections.Add(new LsSection { Name = "SCL", SclSource = "IF Recipe.Val = 1.0 THEN Recipe.Out := Recipe.Val * 2.5; END_IF;" });
            var mem = new PlcMemory();
            var rt = Run(p, mem);
            S7ValueCodec.Write(mem, S7Address.Parse("DB1.DBB0"), S7DataType.LReal, 0, false, "1.0");
            rt.Step();
            // 1.0 written at DBB0 meets the IF condition, and 1.0 * 2.5 is read back from DBB8 as
            // the text 2.5.
            Assert.Equal("2.5", S7ValueCodec.Read(mem, S7Address.Parse("DB1.DBB8"), S7DataType.LReal, 0, false));
        }

        [Fact]
        public void ConversionBoxOfTheEditorCompilesAndConverts()
        {
            var conv = LsOutput.Make("cmd", "", 0);
            conv.Cmd = "DINT_TO_INT"; conv.Src = "Speed"; conv.Dst = "Result";
            var rt = Run(Project(LsRung.Make(conv, LsStage.Single(LsItem.No("AlwaysTRUE")))), new PlcMemory());
            // -21 fits in an INT, so the conversion copies it unchanged from M10 to M12.
            Assert.Equal(-21, ReadInt(rt, "M12", "M10", -21));
        }

        static double ReadInt(PlcRuntime rt, string read, string set, double value)
        {
            rt.WriteVar(new LogicVar { Address = S7Address.Parse(set), Type = LogicVarType.Int }, value);
            rt.Step();
            return rt.ReadVar(new LogicVar { Address = S7Address.Parse(read), Type = LogicVarType.Int });
        }

        [Fact]
        public void SclSectionWithIfElsifAndCase()
        {
            var p = Project();
            p.Sections.Add(new LsSection { Name = "SCL", SclSource = string.Join("\n",
                "IF Speed > 10 THEN Q0.3 := TRUE; Q0.4 := FALSE;",
                "ELSIF Speed > 5 THEN Q0.4 := TRUE;",
                "END_IF;",
                "CASE Speed OF",
                "  1, 20: Result := W#16#FF;",
                "  7: Result := S5T#2s;",
                "ELSE Result := 1;",
                "END_CASE;") });
            var rt = Run(p, new PlcMemory());
            // Speed 7: the ELSIF sets Q0.4 and CASE 7 stores S5T#2s as 2000. Speed 20: the IF sets
            // Q0.3, clears Q0.4, and CASE 20 gives W#16#FF = 255. Speed 3 matches no label, so
            // ELSE gives 1.
            Assert.Equal(2000, ReadInt(rt, "M12", "M10", 7));
            // These Scans write nothing, so Speed stays 7 from the call above.
            Assert.Equal(1, Scan(rt, "Q0.4"));
            Assert.Equal(0, Scan(rt, "Q0.3"));
            Assert.Equal(255, ReadInt(rt, "M12", "M10", 20));
            Assert.Equal(1, Scan(rt, "Q0.3"));
            Assert.Equal(1, ReadInt(rt, "M12", "M10", 3));
        }

        /// <summary>
        /// Expected results: 5 + 3 = 8; 16 + 240 + 2000 + 7 + 16 + 25 + 4 = 2308; 3 lies in 1..5,
        /// giving 1; 4 != 4 is false, giving 2; #_n = 6 goes into #arr[3] and 6 + 1 = 7.
        /// </summary>
        [Theory]
        [InlineData("CONST K : INT := 5; END_CONST Result := K + Speed;", 3, 8)]
        [InlineData("Result := 16#1_0 + 2#1111_0000 + S5TIME#2s + INT#7 + WORD#16#10 + 2.5E+1 + 4000E-3;", 0, 2308)]
        [InlineData("CASE Speed OF 0: Result := 0; 1..5: Result := 1; 6: Result := 2; ELSE Result := 3; END_CASE;", 3, 1)]
        [InlineData("IF Speed != 4 THEN Result := 1; ELSE Result := 2; END_IF;", 4, 2)]
        [InlineData("VAR_TEMP _n : INT; END_VAR #_n := Speed * 2; #arr[Speed] := #_n; Result := #arr[Speed] + 1;", 3, 7)]
        public void SclSnippetGivesItsResult(string scl, double speed, double result)
        {
            var p = Project();
            // The project-level temporary array is the #arr of the last snippet; index 3 is its
            // top element.
            p.LocalVars = new List<LsLocalVar> { new LsLocalVar("arr", "Array[0..3] of Int", "VAR_TEMP") };
            p.Sections.Add(new LsSection { Name = "SCL", SclSource = scl });
            Assert.Equal(result, ReadInt(Run(p, new PlcMemory()), "M12", "M10", speed));
        }

        [Fact]
        public void BrokenProjectReportsLineAndBlock()
        {
            var fb = LsBlock.Make("Motor", "FB");
            fb.Rungs.Add(LsRung.Make(LsOutput.Make("coil", "Nope", 0), LsStage.Single(LsItem.No("M0.9"))));
            fb.SclSource = "Q0.0 := TRUE;\nQ0.1 := Missing;";
            var p = Project(LsRung.Make(new LsOutput { T = "call", A = "Pump" }, LsStage.Single(LsItem.No("I0.0"))));
            p.Blocks = new List<LsBlock> { fb };
            var r = LsCompiler.Compile(p, Watch);
            Assert.False(r.Success);
            Assert.Null(r.Program);
            Assert.Equal(new[] { "Motor 2", "Motor 2", "Motor 4", "OB1 1" }, r.Errors.Select(e => e.BlockName + " " + e.Line));
            Assert.Contains("Missing", r.Errors[2].Message);
            Assert.Contains("Pump", r.Errors[3].Message);
        }

        [Fact]
        public void RungEditsKeepTheMainOutputAndTheOtherContacts()
        {
            var rung = LsBlock.Make("OB1", "OB").Clone().Rungs[0];
            rung.Out.A = "Q0.0";
            rung.AddStage(LsStage.Parallel(LsItem.No("I0.0"), LsItem.No("I0.1")));
            rung.InsertAt(rung.OutputCount, LsOutput.Make("coil", "Q0.1", 0));
            Assert.Equal(new[] { "Q0.0", "Q0.1" }, rung.Outputs().ConvertAll(o => o.A));
            // Node 1 here is the I0.1 contact: removing it leaves one stage holding I0.0 alone.
            Assert.True(rung.RemoveNode(1));
            Assert.Equal("I0.0", Assert.Single(Assert.Single(rung.Stages).Items).A);
        }
    }
}
