/*
 * Drives the main window's project menu through modal dialogs, using item 0 for a new project,
 * item 1 for naming the current one, item 2 to open a file and item 3 to save one. The tests check
 * that watch items, rules, logic source, scan interval, ladder JSON and mode survive a save and a
 * reopen, and that a new FrmMain comes up with the last project. A broken file must leave the
 * current project in place, and the name dialog must refuse a blank name. Each test instance gets
 * its own temp file, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static zenrelin.S7Simulator.Tests.MainWindowServerTests;

namespace zenrelin.S7Simulator.Tests
{
    public class ProjectTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps test runs from sharing a project file.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "s7sim-project-" + Guid.NewGuid().ToString("N") + ".pro");

        public void Dispose() { File.Delete(_file); }


        /// <summary>Clicks the project menu's item while fill handles the modal dialog it opens.</summary>
        private static void Menu(FrmMain f, int item, Action<Form> fill)
        {
            // Items[0] is the project menu. Which of its entries is clicked decides the action, so
            // a reordered menu breaks every call below.
            WithDialog(fill, () => ((ToolStripMenuItem)f.MainMenuStrip.Items[0]).DropDownItems[item].PerformClick());
        }

        private static Action<Form> Name(string name)
        {
            // Fills the dialog's name box and presses OK.
            return d => { Get<TextBox>(d, "_txtName").Text = name; Get<Button>(d, "_btnOk").PerformClick(); };
        }

        [Fact]
        public void ASavedProjectOpensAgainWithItsItemsRulesAndLogic()
        {
            using (var f = new FrmMain())
            {
                f.Show();
                var watch = Get<WatchControl>(f, "_watch");
                List<WatchItem> items = watch.GetItems();
                // The default project has 9 watch items, so this one becomes the 10th, at index 9.
                items.Add(new WatchItem { Name = "新点", Address = "M5.1", DataType = S7DataType.Bool });
                watch.SetItems(items);
                Get<RuleEditorControl>(f, "_rules").SetRules(new List<SimRule> { new SimRule { Address = "M10", Kind = SimRuleKind.Sine, Max = 50 } });
                var logic = Get<LogicEditorControl>(f, "_logic");
                var lad = LsProject.CreateBlank();
                lad.Sections[0].Rungs[0].Out.A = "Q0.0";
                string ladder = JsonConvert.SerializeObject(lad);
                logic.LoadProgram("Q0.0 := I0.0;", 20, false, ladder, 1, false);
                Menu(f, 1, Name("甲"));
                Menu(f, 3, ChooseFile(_file));
                Assert.True(File.Exists(_file));

                // After New, the title, the 9 default items and the empty source show that nothing
                // of 甲 is left before it is reopened.
                Menu(f, 0, Name("乙"));
                Assert.Equal("乙 - S7 Simulator", f.Text);
                Assert.Equal(9, watch.GetItems().Count);
                Assert.Equal("", logic.GetSource());

                Menu(f, 2, ChooseFile(_file));
                Assert.Equal("甲 - S7 Simulator", f.Text);
                Assert.Equal("M5.1", watch.GetItems()[9].Address);
                Assert.Equal(S7DataType.Bool, watch.GetItems()[9].DataType);
                SimRule rule = Get<RuleEditorControl>(f, "_rules").GetRules().Single();
                Assert.Equal(SimRuleKind.Sine, rule.Kind);
                Assert.Equal(50, rule.Max);
                Assert.Equal("Q0.0 := I0.0;", logic.GetSource());
                Assert.Equal(20, logic.GetScanIntervalMs());
                // The ladder JSON has to come back as the identical string, not just an equal
                // project.
                Assert.Equal(ladder, logic.GetLadderJson());
                Assert.Equal(1, logic.GetMode());
                f.Close();
            }
            using (var f = new FrmMain())
            {
                // The window is not shown or opened from a file, yet it already has 甲's title and
                // 10 items, so creating FrmMain reloads the last project.
                Assert.Equal("甲 - S7 Simulator", f.Text);
                Assert.Equal(10, Get<WatchControl>(f, "_watch").GetItems().Count);
                Assert.Equal("Q0.0 := I0.0;", Get<LogicEditorControl>(f, "_logic").GetSource());
                f.Close();
            }
        }

        [Fact]
        public void ABrokenProjectFileIsReportedAndTheProjectStays()
        {
            // The file holds plain text instead of a project, so opening it has to fail.
            File.WriteAllText(_file, "这不是项目文件");
            using (var f = new FrmMain())
            {
                f.Show();
                Menu(f, 2, ChooseFile(_file));
                Assert.StartsWith("无法打开项目", Get<ToolStripStatusLabel>(f, "_lblStatus").Text);
                // The default title and the 9 default items show that the failed open left the
                // current project untouched.
                Assert.Equal("新项目 - S7 Simulator", f.Text);
                Assert.Equal(9, Get<WatchControl>(f, "_watch").GetItems().Count);
                f.Close();
            }
        }

        [Fact]
        public void ABlankNameKeepsTheDialogOpenWithItsTip()
        {
            using (var dlg = ProjectDialog.CreateEdit(new PlcProject { Name = "甲" }))
            {
                dlg.Show();
                // A name of only spaces counts as blank. DialogResult stays None, so the dialog
                // stays open and shows the tip.
                Get<TextBox>(dlg, "_txtName").Text = "  ";
                Get<Button>(dlg, "_btnOk").PerformClick();
                Assert.Equal(DialogResult.None, dlg.DialogResult);
                Assert.Equal("名字不能为空。", Get<Label>(dlg, "_lblTip").Text);
                Get<TextBox>(dlg, "_txtName").Text = " 乙 ";
                // Editing the name clears the tip, and OK then trims the surrounding spaces from
                // the name.
                Assert.Equal("", Get<Label>(dlg, "_lblTip").Text);
                Get<Button>(dlg, "_btnOk").PerformClick();
                Assert.Equal(DialogResult.OK, dlg.DialogResult);
                Assert.Equal("乙", dlg.ProjectName);
            }
        }
    }
}
