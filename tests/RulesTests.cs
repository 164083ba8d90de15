using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace zenrelin.S7Simulator.Tests
{
    public class RulesTests
    {
        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        private static string Read(PlcMemory memory, string address, S7DataType type)
        {
            var w = new WatchItem { Address = address, DataType = type };
            Assert.True(w.Refresh(memory, true));
            return w.Value;
        }

        [Fact]
        public void EachRuleKindWritesItsValueInOneCycle()
        {
            var memory = new PlcMemory();
            var engine = new SimEngine(memory, () => true);
            var ramp = new SimRule { Address = "DB1.DBD4", DataType = S7DataType.Real, Kind = SimRuleKind.Ramp, Step = 1.5, Max = 2, IntervalMs = 0 };
            engine.SetRules(new List<SimRule>
            {
                new SimRule { Address = "DB1.DBW0", Kind = SimRuleKind.Fixed, FixedValue = 42 },
                new SimRule { Address = "DB1.DBW2", Kind = SimRuleKind.Random, Min = 20, Max = 10 },
                new SimRule { Address = "M10", DataType = S7DataType.Int, Kind = SimRuleKind.Sine, Min = 0, Max = 100, PeriodSeconds = 1000 },
                ramp,
            });
            engine.Tick();
            Assert.Equal("0", Read(memory, "DB1.DBW0", S7DataType.Word));
            engine.Start();
            engine.Tick();
            Assert.Equal("42", Read(memory, "DB1.DBW0", S7DataType.Word));
            Assert.InRange(int.Parse(Read(memory, "DB1.DBW2", S7DataType.Word)), 10, 20);
            Assert.Equal("50", Read(memory, "M10", S7DataType.Int));
            Assert.Equal("1.5", Read(memory, "DB1.DBD4", S7DataType.Real));
            engine.Tick();
            Assert.Equal("2", Read(memory, "DB1.DBD4", S7DataType.Real));
        }

        [Fact]
        public void SchedulerRunsCyclesAndStops()
        {
            var memory = new PlcMemory();
            var engine = new SimEngine(memory, () => true);
            var rule = new SimRule { Address = "M0", Kind = SimRuleKind.Ramp, Max = 1000, IntervalMs = 0 };
            engine.SetRules(new List<SimRule> { rule });
            using (var scheduler = new ScanScheduler(engine))
            {
                scheduler.RunCycles(3);
                scheduler.GetStatus(out bool running, out long scans, out _, out _);
                Assert.False(running);
                Assert.Equal(3, scans);
                Assert.Equal(0, rule.WriteCount);

                scheduler.SetInterval(5);
                scheduler.SetEngineEnabled(true);
                Assert.True(engine.IsRunning);
                var watch = Stopwatch.StartNew();
                while (rule.WriteCount < 3 && watch.ElapsedMilliseconds < 5000) System.Threading.Thread.Sleep(5);
                Assert.True(rule.WriteCount >= 3);

                scheduler.SetEngineEnabled(false);
                Assert.False(scheduler.IsRunning);
                Assert.False(engine.IsRunning);
                scheduler.GetStatus(out _, out scans, out _, out _);
                System.Threading.Thread.Sleep(50);
                scheduler.GetStatus(out _, out long later, out _, out _);
                Assert.Equal(scans, later);
            }
        }
    }
}
