/*
 * Drives the logic editor control through its buttons, timer, grid and error list, both inside the
 * main window and hosted alone in a plain Form, and checks what reaches the scan scheduler, the
 * runtime's memory and the status text. Private controls are reached by field name through Get,
 * and protected handlers are fired through Call, so renaming a field such as _btnRun or _lstErrors
 * breaks these tests. Each test builds a project with LsProject.CreateBlank, serializes it to JSON
 * and hands it to LoadProgram before pressing any button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static zenrelin.S7Simulator.Tests.MainWindowServerTests;

namespace zenrelin.S7Simulator.Tests
{
    public class LogicEditorTests
    {
        [Fact]
        public void RunInTheMainWindowScansTheCompiledProgramAndShowsItsValues()
        {
            using (var f = new FrmMain())
            {
                f.Show();
                var logic = Get<LogicEditorControl>(f, "_logic");
                var scheduler = Get<ScanScheduler>(f, "_scheduler");
                PlcRuntime rt = logic.GetRuntime();
                var p = LsProject.CreateBlank();
                // The first rung gets output coil Q0.0, fed by a single stage on I0.0.
                p.Sections[0].Rungs[0] = LsRung.Make(LsOutput.Make("coil", "Q0.0", 0), LsStage.Single(LsItem.No("I0.0")));
                // The SCL section copies Q0.0 into M1.0, so M1.0 can only become 1 after the rung
                // has set Q0.0. Waiting on M1.0 therefore covers both sections.
                p.Sections.Add(new LsSection { Name = "SCL", SclSource = "M1.0 := Q0.0;" });
                ((TabControl)Get<Panel>(f, "_work").Controls[0]).SelectedIndex = 1;
                // The program is stopped first so that LogicEnabled starts out false, which makes
                // the later true after Run meaningful.
                logic.Stop();
                Assert.False(scheduler.LogicEnabled);
                // As ProjectTests shows, 20 is the scan interval in ms and 1 is the mode.
                logic.LoadProgram(null, 20, false, JsonConvert.SerializeObject(p), 1, true);

                Get<Button>(logic, "_btnRun").PerformClick();
                Assert.True(scheduler.LogicEnabled);
                Assert.Same(rt, Get<PlcRuntime>(f, "_runtime"));
                // The input is written only after Run, so it is the running scans that turn it
                // into Q0.0 and M1.0.
                rt.WriteVar(V("I0.0"), 1);
                Pump(() => rt.ReadVar(V("M1.0")) != 0);
                Assert.Equal(1, rt.ReadVar(V("Q0.0")));
                Assert.Equal(1, rt.ReadVar(V("M1.0")));

                // Fires the highlight timer's tick once by hand, so the variable grid refreshes
                // now instead of after the timer's interval.
                Call(Get<System.Windows.Forms.Timer>(logic, "_highlightTimer"), "OnTick", EventArgs.Empty);
                var grid = Get<DataGridView>(logic, "_gridVars");
                // Finds the grid row whose column 1 holds the address Q0.0 and expects column 3 to
                // show the runtime's value 1 as TRUE.
                Assert.Equal("TRUE", grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[1].Value == "Q0.0").Cells[3].Value);

                // Changing the spin box has to reach the scheduler at once; no button is pressed
                // in between.
                Get<NumericUpDown>(logic, "_numScan").Value = 50;
                Assert.Equal(50, scheduler.IntervalMs);
                // Stop has to do two things: turn logic off in the scheduler and stop the runtime
                // itself.
                Get<Button>(logic, "_btnStop").PerformClick();
                Assert.False(scheduler.LogicEnabled);
                Assert.False(rt.IsRunning);
                f.Close();
            }
        }

        [Fact]
        public void AVariableMadeInTheOperandDialogDoesNotRecompileTheRungBeforeItsOperandIsSet()
        {
            using (var form = new Form())
            {
                var logic = new LogicEditorControl();
                form.Controls.Add(logic);
                form.Show();
                logic.Init(new PlcMemory());
                // Stands in for the host: any variable the editor reports as added is fed straight
                // back as the external variable list.
                logic.VariableAdded += w => logic.SetExternalVars(new List<WatchItem> { w });
                var p = LsProject.CreateBlank();
                p.Sections[0].Rungs[0] = LsRung.Make(LsOutput.Make("coil", "Q0.0", 0), LsStage.Single(LsItem.No("I0.0")));
                logic.LoadProgram(null, 100, false, JsonConvert.SerializeObject(p), 1, false);
                var ladder = Get<LadderEditorControl>(logic, "_ladder");
                ladder.Project.Sections[0].Rungs[0].Stages.Add(LsStage.Single(LsItem.No("")));   // the contact whose operand the dialog is choosing
                // Invokes the ladder's VariableCreated delegate directly, as the operand dialog
                // would while its new contact's operand is still empty.
                Get<Action<WatchItem>>(ladder, "VariableCreated")(new WatchItem { Name = "Lamp", Address = "Q0.1", DataType = S7DataType.Bool });
                // The first list entry is still the compiler's no-error line. A recompile at this
                // point would have compiled the contact with its empty operand.
                Assert.Equal("编译通过(无错误)", Get<ListBox>(logic, "_lstErrors").Items[0]);
            }
        }

        [Fact]
        public void ABrokenProjectListsItsErrorsJumpsToTheBlockAndDoesNotRun()
        {
            using (var form = new Form())
            {
                var logic = new LogicEditorControl();
                form.Controls.Add(logic);
                form.Show();
                logic.Init(new PlcMemory());
                var requests = new List<bool>();
                // Records every run request. The list staying empty shows that Run never asked the
                // host to start.
                logic.RequestRun = on => requests.Add(on);
                string status = null;
                logic.Status += s => status = s;
                var fb = LsBlock.Make("Motor", "FB");
                fb.SclSource = "Q0.0 := TRUE;\nQ0.1 := Missing;";
                var p = LsProject.CreateBlank();
                p.Blocks = new List<LsBlock> { fb };
                logic.LoadProgram(null, 100, false, JsonConvert.SerializeObject(p), 1, false);

                Get<Button>(logic, "_btnRun").PerformClick();
                Assert.Empty(requests);
                Assert.Null(logic.GetRuntime().GetLadderProgram());
                Assert.Equal("编译出错，无法启动运行", status);
                var errors = Get<ListBox>(logic, "_lstErrors");
                var d = (LogicDiagnostic)errors.Items[0];
                Assert.Equal("Motor 3", d.BlockName + " " + d.Line);
                Assert.Contains("Missing", d.Message);

                errors.SelectedIndex = 0;
                // Double-clicking the selected diagnostic moves the ladder's block combo to index
                // 1, which is Motor, the only block after index 0.
                Call(errors, "OnDoubleClick", EventArgs.Empty);
                Assert.Equal(1, Get<ComboBox>(Get<LadderEditorControl>(logic, "_ladder"), "_cboBlock").SelectedIndex);
                Assert.Equal("已定位: Motor", status);
            }
        }
    }
}
