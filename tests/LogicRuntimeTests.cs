/*
 * Builds LogicProgram trees by hand with small helpers and runs them on a PlcRuntime over a
 * PlcMemory, skipping the compiler. The tests check bit and word results for logic, a TON timer, a
 * CTU counter, R_TRIG and a call into an FC. They also cover scan counting after a runtime error,
 * how ExternalVars resolves names and absolute addresses, and whether ScanScheduler reacts to a
 * new interval or to a stop without sitting out a long wait.
 */
using System.Collections.Generic;
using Xunit;
using static zenrelin.S7Simulator.Tests.MainWindowServerTests;

namespace zenrelin.S7Simulator.Tests
{
    public class LogicRuntimeTests
    {
        /// <summary>
        /// E, C, S, F, A and B build a variable read, a number, a string literal, a function call,
        /// an assignment and a binary operation, which keeps the statement lists below short.
        /// </summary>
        static VarExpr E(LogicVar v) => new VarExpr { Var = v };
        static ConstExpr C(double v) => new ConstExpr { Value = v };
        static StringExpr S(string t) => new StringExpr { Text = t };
        static FuncExpr F(string name, params LogicExpr[] args) => new FuncExpr { Name = name, Args = new List<LogicExpr>(args) };
        static AssignStmt A(LogicVar v, LogicExpr e) => new AssignStmt { Target = v, Value = e };
        static BinaryExpr B(LogicExpr l, string op, LogicExpr r) => new BinaryExpr { Left = l, Op = op, Right = r };

        /// <summary>
        /// Every program gets the FC Twice, whose frame-local Input x and Output y make its body y
        /// := x * 2, so any test body can call it. The runtime is started before it is returned, so
        /// Step and ScanOnce can run at once.
        /// </summary>
        static PlcRuntime Run(PlcMemory mem, params LogicStmt[] body)
        {
            var rt = new PlcRuntime(mem);
            var twice = new LogicBlock
            {
                Name = "Twice", Type = "FC",
                LocalVars = new List<LogicVar>
                {
                    new LogicVar { Name = "x", Kind = "Input", Type = LogicVarType.Int, IsFrameLocal = true, OwnerBlock = "Twice" },
                    new LogicVar { Name = "y", Kind = "Output", Type = LogicVarType.Int, IsFrameLocal = true, OwnerBlock = "Twice" },
                },
            };
            twice.Body = new BlockStmt { Items = { A(twice.LocalVars[1], B(E(twice.LocalVars[0]), "*", C(2))) } };
            // Vars starts as an empty list. Addresses in the body are used through their LogicVar
            // objects directly.
            rt.SetProgram(new LogicProgram { Vars = new List<LogicVar>(), Blocks = new List<LogicBlock> { twice }, Body = new BlockStmt { Items = new List<LogicStmt>(body) } });
            rt.Start();
            return rt;
        }

        /// <summary>
        /// Reads the bit straight from PlcMemory instead of through the runtime, so a result counts
        /// only if it actually reached memory.
        /// </summary>
        static bool Bit(PlcMemory mem, string addr)
        {
            var a = S7Address.Parse(addr);
            mem.ReadBit(a.Area, a.DbNumber, a.BitAddress, out bool v);
            return v;
        }

        [Fact]
        public void ScanRunsLogicTimerCounterAndBlockCall()
        {
            var mem = new PlcMemory();
            var i0 = V("I0.0"); var i1 = V("I0.1"); var mw10 = V("M10", LogicVarType.Int); var mw12 = V("M12", LogicVarType.Int);
            // Trace with I0.0 = 1 and M0.0 = 0: Q0.0 = 1 AND NOT 0 = 1, and Q0.3 = NOT 1 = 0. Q0.4
            // is the R_TRIG of I0.0 ORed with 0, so it is 1 only on the scan where I0.0 rises. The
            // call binds parameter X in upper case to the local x, so the test expects parameter
            // names to match regardless of case.
            var rt = Run(mem,
                A(V("Q0.0"), B(E(i0), "AND", new UnaryExpr { Op = "NOT", Operand = E(V("M0.0")) })),
                A(V("Q0.1"), F("TON", S("T1"), E(i0), C(300))),
                A(V("Q0.2"), F("CTU", S("C1"), E(i1), C(0), C(2))),
                A(V("Q0.3"), new UnaryExpr { Op = "NOT", Operand = E(i0) }),
                A(V("Q0.4"), new BinaryExpr { Left = F("R_TRIG", S("P"), E(i0)), Op = "OR", Right = C(0), EvaluateBoth = true }),
                new CallStmt { Target = "Twice", Binds = { new CallArgBind { Param = "X", Value = E(mw10) }, new CallArgBind { Param = "y", Target = mw12 } } });
            rt.WriteVar(i0, 1);
            rt.WriteVar(mw10, -21);
            rt.Step();
            Assert.True(Bit(mem, "Q0.0"));
            Assert.False(Bit(mem, "Q0.1"));
            Assert.False(Bit(mem, "Q0.3"));
            Assert.True(Bit(mem, "Q0.4"));
            // Twice read M10 = -21 through x and returned y = -21 * 2 = -42 into M12.
            Assert.Equal(-42, rt.ReadVar(mw12));
            // I0.1 goes 1, 0, 1 over three scans, giving two rising edges, so CTU C1 counts to its
            // preset of 2 and Q0.2 turns on. I0.0 stays 1, so R_TRIG gives no new edge and Q0.4
            // falls.
            for (int i = 0; i < 3; i++) { rt.WriteVar(i1, i % 2 == 0 ? 1 : 0); rt.Step(); }
            // TON T1 with a preset of 300 was still off after the first scan and is expected on
            // after these three more.
            Assert.True(Bit(mem, "Q0.1"));
            Assert.True(Bit(mem, "Q0.2"));
            Assert.False(Bit(mem, "Q0.4"));
            rt.GetStatus(out bool running, out long scans, out _, out string error);
            Assert.True(running);
            // One Step plus three in the loop makes 4 scans.
            Assert.Equal(4, scans);
            Assert.Null(error);
        }

        [Fact]
        public void RuntimeErrorIsReportedAndNextScanRuns()
        {
            var mem = new PlcMemory();
            var n = V("M20", LogicVarType.Int);
            // M20 counts up by one each scan. M30 divides 1 by M22, which is still 0, so the
            // second statement fails on every scan.
            var rt = Run(mem, A(n, B(E(n), "+", C(1))), A(V("M30", LogicVarType.Int), B(C(1), "/", E(V("M22", LogicVarType.Int)))));
            rt.ScanOnce();
            rt.ScanOnce();
            rt.GetStatus(out _, out long scans, out _, out string error);
            Assert.Equal(2, scans);
            Assert.Equal(CpuErrors.RtZeroDivide, error);
            // The counter reached 2 after two scans: the divide error in the second statement did
            // not stop either scan's first statement from running or the next scan from starting.
            Assert.Equal(2, rt.ReadVar(n));
        }

        [Fact]
        public void WatchItemsAndAbsoluteAddressesResolveAsLogicVars()
        {
            var ext = ExternalVars.FromWatchItems(new List<WatchItem>
            {
                new WatchItem { Name = "Start", Address = "M0.0", DataType = S7DataType.Bool },
                new WatchItem { Name = "Bad", Address = "X9" },
            });
            var prog = new LogicProgram { Vars = new List<LogicVar>() };
            var byKey = new Dictionary<string, LogicVar> { [ext[0].Key] = ext[0] };
            Assert.Single(ext);
            // The lower-case name start finds Start, and the lower-case address m0.0 finds the
            // same variable.
            Assert.Same(ext[0], ExternalVars.Resolve("start", ext, byKey, prog));
            Assert.Same(ext[0], ExternalVars.Resolve("m0.0", ext, byKey, prog));
            // A typed absolute address makes a new DInt variable. The second lookup, written in
            // another case, returns the same object, and prog.Vars holds exactly that one, so it
            // is created and added only once.
            var dint = ExternalVars.Resolve("DB1.DInt.4", ext, byKey, prog);
            Assert.Equal(LogicVarType.DInt, dint.Type);
            Assert.Same(dint, ExternalVars.Resolve("DB1.DINT.4", ext, byKey, prog));
            Assert.Equal(new[] { dint }, prog.Vars);
            var rt = new PlcRuntime(new PlcMemory());
            rt.WriteVar(dint, 100000);
            // The DInt written through the typed address is read back through a plain DB1.4
            // address of type DInt, so both must point at the same four bytes.
            Assert.Equal(100000, rt.ReadVar(new LogicVar { Address = S7Address.Parse("DB1.4"), Type = LogicVarType.DInt }));
            // Q0 has no bit number and resolves to null instead of a variable.
            Assert.Null(ExternalVars.Resolve("Q0", ext, byKey, prog));
            Assert.False(ExternalVars.TryParseAbsolute("DB1.STRING.0", out _, out string error));
            Assert.Equal("不支持的数据类型: STRING", error);
        }

        [Fact]
        public void CallOfMissingBlockIsARuntimeError()
        {
            // The body calls a block that the program does not contain. The scan must record an
            // error naming it instead of throwing out of ScanOnce.
            var rt = Run(new PlcMemory(), new CallStmt { Target = "Nope", Line = 7 });
            rt.ScanOnce();
            rt.GetStatus(out _, out _, out _, out string error);
            Assert.Contains("Nope", error);
        }

        [Fact]
        public void TheScanCycleDoesNotWaitOutALongIntervalForANewIntervalOrForStopping()
        {
            var memory = new PlcMemory();
            using (var engine = new SimEngine(memory, () => true))
            using (var cycle = new ScanScheduler(engine, new PlcRuntime(memory)))
            {
                // The 10 s interval is replaced by 100 ms after only 200 ms. At least 5 scans in
                // the next second shows the new interval took effect without first sitting out the
                // 10 s wait.
                cycle.SetInterval(10000);
                cycle.SetLogicEnabled(true);
                System.Threading.Thread.Sleep(200);
                cycle.SetInterval(100);
                System.Threading.Thread.Sleep(1000);
                cycle.GetStatus(out _, out long scans, out _, out _);
                Assert.True(scans >= 5, scans + " scans");
                cycle.SetInterval(10000);
                System.Threading.Thread.Sleep(200);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // The interval is back at 10 s here, and disabling must still return in under 2 s.
                cycle.SetLogicEnabled(false);
                Assert.True(watch.ElapsedMilliseconds < 2000, watch.ElapsedMilliseconds + " ms");
            }
        }
    }
}
