/*
 * Covers simulation rules from the model up to the main window. SimEngine writes each rule kind's
 * value on Tick once it is started. RuleEditorControl shows each rule's latest value or error and
 * becomes read-only while the engine runs. SimRuleDialog builds a new rule or edits an existing
 * one in place, and ScanScheduler drives the engine's cycles and stops them. Find and Read reach
 * controls by name and read memory back through a WatchItem.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static zenrelin.S7Simulator.Tests.MainWindowServerTests;

namespace zenrelin.S7Simulator.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Searches all nested controls by Name and takes the first match, so a misspelled name
        /// fails here with an index error.
        /// </summary>
        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        private static string Read(PlcMemory memory, string address, S7DataType type)
        {
            // Reads with the string header on, the same setting the engine tests write with.
            var w = new WatchItem { Address = address, DataType = type };
            Assert.True(w.Refresh(memory, true));
            return w.Value;
        }

        [Fact]
        public void MainWindowSimulatesTheRulesWhileTheEngineRuns()
        {
            using (var f = new FrmMain())
            {
                f.Show();
                // The panel is found by its control name, so RuleEditorControl has to keep that
                // Name.
                var panel = Find<RuleEditorControl>(f, "RuleEditorControl");
                var grid = Find<DataGridView>(panel, "_grid");
                Find<Button>(panel, "_btnEngine").PerformClick();
                Assert.Equal("已启用", Find<Label>(panel, "_lblEngine").Text);
                // Adding a rule is disabled while the engine runs.
                Assert.False(Find<Button>(panel, "_btnAdd").Enabled);
                // Column 11 is the runtime column, showing the enabled text, two spaces and the
                // latest written value.
                Pump(() => Regex.IsMatch((string)grid.Rows[0].Cells[11].Value, @"^启用  \d+$"));
                Assert.Matches(@"^启用  \d+$", (string)grid.Rows[0].Cells[11].Value);
                // The list is read-only while running: a double-click opens no edit dialog.
                bool opened = false;
                // Closes any modal form every 100 ms and records that one appeared, so a dialog
                // opened by mistake cannot block the test.
                var closer = new System.Windows.Forms.Timer { Interval = 100 };
                closer.Tick += delegate { foreach (Form m in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList()) { opened = true; m.Close(); } };
                closer.Start();
                Call(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(1, 0));
                closer.Dispose();
                Assert.False(opened);
                Find<Button>(panel, "_btnEngine").PerformClick();
                Assert.Equal("已禁用", Find<Label>(panel, "_lblEngine").Text);
                f.Close();
            }
        }

        [Fact]
        public void EachRuleKindWritesItsValueInOneCycle()
        {
            var memory = new PlcMemory();
            var engine = new SimEngine(memory, () => true);
            // Kept in a variable because the ramp is checked on two ticks: 1.5 on the first, then
            // the second step would reach 3 but ends at Max 2.
            var ramp = new SimRule { Address = "DB1.DBD4", DataType = S7DataType.Real, Kind = SimRuleKind.Ramp, Step = 1.5, Max = 2, IntervalMs = 0 };
            engine.SetRules(new List<SimRule>
            {
                new SimRule { Address = "DB1.DBW0", Kind = SimRuleKind.Fixed, FixedValue = 42 },
                new SimRule { Address = "DB1.DBW2", Kind = SimRuleKind.Random, Min = 20, Max = 10 },
                new SimRule { Address = "M10", DataType = S7DataType.Int, Kind = SimRuleKind.Sine, Min = 0, Max = 100, PeriodSeconds = 1000 },
                ramp,
            });
            // Tick before Start writes nothing, so DBW0 still reads 0.
            engine.Tick();
            Assert.Equal("0", Read(memory, "DB1.DBW0", S7DataType.Word));
            engine.Start();
            engine.Tick();
            Assert.Equal("42", Read(memory, "DB1.DBW0", S7DataType.Word));
            // Random has Min 20 and Max 10 the wrong way round, and its value must still fall in
            // 10 to 20.
            Assert.InRange(int.Parse(Read(memory, "DB1.DBW2", S7DataType.Word)), 10, 20);
            // The sine's period is 1000 s, so on this first tick it is still at the middle of 0 to
            // 100, which is 50.
            Assert.Equal("50", Read(memory, "M10", S7DataType.Int));
            Assert.Equal("1.5", Read(memory, "DB1.DBD4", S7DataType.Real));
            engine.Tick();
            Assert.Equal("2", Read(memory, "DB1.DBD4", S7DataType.Real));
        }

        [Fact]
        public void ARuleWithABadAddressShowsItsErrorInThePanel()
        {
            var memory = new PlcMemory();
            var engine = new SimEngine(memory, () => true);
            var rules = new List<SimRule> { new SimRule { Address = "DB1.DBC16" }, new SimRule { Address = "M0", FixedValue = 7 } };
            engine.SetRules(rules);
            engine.Start();
            engine.Tick();
            // The rule with the bad address writes nothing, while the M0 rule still runs on the
            // same tick.
            Assert.Equal(0, rules[0].WriteCount);
            using (var panel = new RuleEditorControl())
            {
                panel.SetRules(rules);
                panel.RefreshRuntime();
                var grid = Find<DataGridView>(panel, "_grid");
                // For a rule with an error, the runtime column shows the error in place of a
                // value. The second row shows the 7 it wrote.
                Assert.Equal("启用  " + rules[0].Error, grid.Rows[0].Cells[11].Value);
                Assert.Contains("无法识别", rules[0].Error);
                Assert.Equal("启用  7", grid.Rows[1].Cells[11].Value);
            }
        }

        [Fact]
        public void DialogMakesARuleAndEditsItInPlace()
        {
            var existing = new List<SimRule> { new SimRule { Address = "M10.0", VariableName = "旧" } };
            var vars = new List<WatchItem> { new WatchItem { Address = "DB1.DBW2", Name = "b" }, new WatchItem { Address = "DB1.DBW0", Name = "a" } };
            SimRule rule;
            // A null rule means a new rule, checked against the existing rules. vars lists b
            // before a on purpose.
            using (var dlg = SimRuleDialog.Create(null, vars, existing))
            {
                dlg.Show();
                // The picker's rows sorted by name: the first row is "a".
                WithDialog(f =>
                {
                    var g = f.Controls.OfType<DataGridView>().Single();
                    // Sorting the picker on column 2, the names, puts a first, so OK picks
                    // DB1.DBW0 even though it was listed second.
                    g.Sort(g.Columns[2], ListSortDirection.Ascending);
                    g.CurrentCell = g.Rows[0].Cells[0];
                    f.DialogResult = DialogResult.OK;
                }, Find<Button>(dlg, "_btnPickVar").PerformClick);
                Assert.Equal("DB1.DBW0", Find<TextBox>(dlg, "_txtAddress").Text);
                // An address that does not parse disables OK.
                Find<TextBox>(dlg, "_txtAddress").Text = "X1";
                Assert.False(Find<Button>(dlg, "_btnOk").Enabled);
                Find<TextBox>(dlg, "_txtAddress").Text = "M10";
                // M10 covers the existing rule's M10.0, so the check label names that rule.
                Assert.Contains("旧", Find<Label>(dlg, "_lblCheck").Text);
                Find<ComboBox>(dlg, "_cboKind").SelectedIndex = 3;
                Find<TextBox>(dlg, "_txtMax").Text = "100";
                Find<Button>(dlg, "_btnOk").PerformClick();
                rule = dlg.Rule;
            }
            Assert.Equal("M10", rule.Address);
            Assert.Equal(SimRuleKind.Ramp, rule.Kind);
            Assert.Equal(100, rule.Max);

            rule.IntervalMs = 50;
            rule.Min = 0.5;
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE the comma is the decimal separator. The test still expects 2.5 typed
            // with a dot to read as 2.5, and Min 0.5 and the 50 ms interval to come back unchanged
            // through the dialog.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var dlg = SimRuleDialog.Create(rule, null, existing))
                {
                    dlg.Show();
                    Assert.Equal("递增", Find<ComboBox>(dlg, "_cboKind").Text);
                    Find<TextBox>(dlg, "_txtStep").Text = "2.5";
                    Find<Button>(dlg, "_btnOk").PerformClick();
                    // Editing returns the same rule object, changed in place.
                    Assert.Same(rule, dlg.Rule);
                }
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            Assert.Equal(0.5, rule.Min);
            Assert.Equal(2.5, rule.Step);
            Assert.Equal(50, rule.IntervalMs);
        }

        [Fact]
        public void SchedulerRunsCyclesAndStops()
        {
            var memory = new PlcMemory();
            var engine = new SimEngine(memory, () => true);
            var rule = new SimRule { Address = "M0", Kind = SimRuleKind.Ramp, Max = 1000, IntervalMs = 0 };
            engine.SetRules(new List<SimRule> { rule });
            using (var scheduler = new ScanScheduler(engine, new PlcRuntime(memory)))
            {
                // RunCycles runs three scans without starting the engine, so the scan count rises
                // while the ramp rule stays unwritten.
                scheduler.RunCycles(3);
                scheduler.GetStatus(out bool running, out long scans, out _, out _);
                Assert.False(running);
                Assert.Equal(3, scans);
                Assert.Equal(0, rule.WriteCount);

                scheduler.SetInterval(5);
                // Enabling the engine through the scheduler also starts the engine itself.
                scheduler.SetEngineEnabled(true);
                Assert.True(engine.IsRunning);
                Pump(() => rule.WriteCount >= 3);
                Assert.True(rule.WriteCount >= 3);

                scheduler.SetEngineEnabled(false);
                Assert.False(scheduler.IsRunning);
                Assert.False(engine.IsRunning);
                scheduler.GetStatus(out _, out scans, out _, out _);
                // After disabling, the scan count must not move during the 50 ms wait.
                System.Threading.Thread.Sleep(50);
                scheduler.GetStatus(out _, out long later, out _, out _);
                Assert.Equal(scans, later);
            }
        }
    }
}
