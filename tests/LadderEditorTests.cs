/*
 * Exercises LadderEditorControl as a user would, inside a shown 1000 by 600 form: toolbar buttons
 * are clicked, canvas clicks and command keys go to the editor's handlers through Call, and modal
 * dialogs are answered by WithDialog or a timer. The edited project is then checked directly,
 * round-tripped as JSON, or compiled and scanned once in a fresh PlcRuntime to prove what the
 * drawing means. xUnit builds a new instance, and so a new form and editor, for every test, and
 * Dispose closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static zenrelin.S7Simulator.Tests.MainWindowServerTests;

namespace zenrelin.S7Simulator.Tests
{
    public class LadderEditorTests : IDisposable
    {
        private readonly Form _form = new Form { Width = 1000, Height = 600 };
        private readonly LadderEditorControl _ed = new LadderEditorControl { Dock = DockStyle.Fill };
        /// <summary>
        /// Counts the editor's Changed events since construction.
        /// </summary>
        private int _changed;

        public LadderEditorTests()
        {
            _ed.Changed += () => _changed++;
            _form.Controls.Add(_ed);
            _form.Show();
        }

        public void Dispose() { _form.Dispose(); }


        private void Click(string button) { Get<Button>(_ed, button).PerformClick(); }

        /// <summary>A click on the canvas; the first rung's main row is at y 70, its stage i at x 110 + 96 i.</summary>
        private void ClickCanvas(int x, int y)
        {
            Call(_ed, "Canvas_MouseDown", Get<Panel>(_ed, "_canvas"), new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        /// <summary>Compiles the editor's project, sets the inputs and runs one scan.</summary>
        private PlcMemory CompileAndScan(Action<PlcMemory> set)
        {
            var result = _ed.Compile();
            Assert.True(result.Success, string.Join("\n", result.Errors));
            var memory = new PlcMemory();
            var rt = new PlcRuntime(memory);
            rt.SetLadderProgram(result.Program);
            set(memory);
            rt.ScanOnce();
            return memory;
        }

        private LsRung Rung { get { return _ed.Project.Sections[0].Rungs[0]; } }

        private static string Json(object o) { return JsonConvert.SerializeObject(o); }

        /// <summary>
        /// Builds a blank project, appends the given stages to its first rung and loads it,
        /// replacing whatever the editor held.
        /// </summary>
        private void Load(params LsStage[] stages)
        {
            var p = LsProject.CreateBlank();
            p.Sections[0].Rungs[0].Stages.AddRange(stages);
            _ed.LoadLadderJson(Json(p));
        }

        [Fact]
        public void ToolbarCommandsEditTheRungAndUndoRedoRestoreIt()
        {
            ClickCanvas(20, 70);                 // the rung number selects the whole rung
            Click("_btnNO");
            Click("_btnAddBranch");
            Click("_btnNC");
            Click("_btnTON");
            // Keeps the state before the delete for the undo check below.
            string built = _ed.SaveJson();
            // The NO contact gained an empty parallel contact from Add Branch, NC went in as a new
            // stage after it, and TON replaced the rung's output with default arguments.
            Assert.Equal(Json(new List<LsStage> { LsStage.Parallel(LsItem.No(""), LsItem.No("")), LsStage.Single(LsItem.Nc("")) }), Json(Rung.Stages));
            Assert.Equal("TON", Rung.Out.A);
            Assert.Equal(new[] { "T=T1", "PT=", "Q=" }, Rung.Out.Args.Select(a => a.Name + "=" + a.Value));

            ClickCanvas(110, 130);               // the lower contact of the parallel stage
            Click("_btnDelete");
            // Deleting one contact of a two-contact parallel stage leaves it parallel with one
            // item; the NC stage is untouched.
            Assert.Equal(Json(new List<LsStage> { LsStage.Parallel(LsItem.No("")), LsStage.Single(LsItem.Nc("")) }), Json(Rung.Stages));
            string deleted = _ed.SaveJson();
            // Five Changed events across the five toolbar commands and the two canvas clicks so
            // far.
            Assert.Equal(5, _changed);

            // Undo returns to the JSON saved before the delete and redo to the one after it,
            // bringing the count to 7.
            SendKeys(Keys.Control | Keys.Z);
            Assert.Equal(built, _ed.SaveJson());
            SendKeys(Keys.Control | Keys.Y);
            Assert.Equal(deleted, _ed.SaveJson());
            Assert.Equal(7, _changed);
        }

        private void SendKeys(Keys keys)
        {
            // Feeds the key combination to ProcessCmdKey with an empty Message.
            Call(_ed, "ProcessCmdKey", new Message(), keys);
        }

        [Fact]
        public void AStageInsertedInsideASpanWidensItAndOneAfterItDoesNot()
        {
            Load(LsStage.Single(LsItem.No("I0.0")), LsStage.Single(LsItem.No("I0.1")), LsStage.Single(LsItem.No("I0.2")));
            Rung.Spans = new List<LsSpan> { LsSpan.Make(0, 1, LsItem.No("M0.0")) };
            // Saving and reloading makes the editor take up the span that was set on its project
            // directly.
            _ed.LoadLadderJson(_ed.SaveJson());
            ClickCanvas(110 + 96, 70);           // stage 1, the span's last stage
            Click("_btnNC");
            // A stage inserted after the span's last stage lands at index 2, outside the span,
            // which stays 0-1.
            Assert.Equal(new[] { 0, 1 }, new[] { Rung.Spans[0].From, Rung.Spans[0].To });
            ClickCanvas(110, 70);                // stage 0, inside the span
            Click("_btnNC");
            // Inserted after stage 0, the new stage lands at index 1, inside 0-1, so the span
            // widens to 0-2.
            Assert.Equal(new[] { 0, 2 }, new[] { Rung.Spans[0].From, Rung.Spans[0].To });
            Assert.Equal(new[] { "I0.0", "", "I0.1", "", "I0.2" }, Rung.Stages.Select(s => s.Items[0].A));
        }

        [Fact]
        public void DeletingAContactKeepsTheSpansOfTheOtherStages()
        {
            Load(LsStage.Single(LsItem.No("I0.0")), LsStage.Single(LsItem.No("I0.1")), LsStage.Single(LsItem.No("I0.2")));
            Rung.Out.A = "Q0.0";
            Rung.Spans = new List<LsSpan> { LsSpan.Make(0, 1, LsItem.No("I0.3")), LsSpan.Make(2, 2, LsItem.No("I0.4")) };
            _ed.LoadLadderJson(_ed.SaveJson());
            ClickCanvas(110 + 96 * 2, 70);       // stage 2: the span over it goes, the one before stays
            Click("_btnDelete");
            // Only the span that covered just the deleted stage is gone; 0-1 still spans I0.0 and
            // I0.1.
            Assert.Equal("0-1 I0.3", string.Join(",", Rung.Spans.Select(sp => sp.From + "-" + sp.To + " " + sp.Items[0].A)));
            var memory = CompileAndScan(m => m.WriteBit(PlcMemory.AreaI, 0, 3, true));   // Q0.0 = (I0.0 AND I0.1) OR I0.3
            Assert.True(memory.ReadBit(PlcMemory.AreaQ, 0, 0));
            ClickCanvas(110 + 96, 70);           // stage 1, the span's last stage: the span shrinks
            Click("_btnDelete");
            Assert.Equal(new[] { 0, 0 }, new[] { Rung.Spans[0].From, Rung.Spans[0].To });
        }

        [Fact]
        public void ANewBlockGetsTheFirstNumberFreeAmongItsType()
        {
            // The one-string AddBlock overload is run under WithDialog, whose first action fills
            // the naming dialog's only text box and accepts it.
            MethodInfo add = _ed.GetType().GetMethod("AddBlock", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            foreach (var b in new[] { "DB Recipe", "DB ", "FB Motor", "FB " })
                WithDialog(f =>
                {
                    // Inputs of length 3 leave the name box as the dialog filled it.
                    if (b.Length > 3) f.Controls.OfType<TextBox>().Single().Text = b.Substring(3);
                    ((IButtonControl)f.AcceptButton).PerformClick();
                }, () => add.Invoke(_ed, new object[] { b.Substring(0, 2) }));
            // DB and FB blocks are numbered separately: each type's first block gets 1, and the
            // unnamed second one gets 2 with a default name of type plus number.
            Assert.Equal(new[] { "Recipe 1", "DB2 2" }, _ed.Project.DataBlocks.Select(d => d.Name + " " + d.Number));
            Assert.Equal(new[] { "Motor 1", "FB2 2" }, _ed.Project.Blocks.Select(d => d.Name + " " + d.Number));
        }

        [Fact]
        public void BranchesAreAddedAndDeletedAtTheSelection()
        {
            Load(LsStage.Single(LsItem.No("I0.0")));
            ClickCanvas(110, 70);
            Click("_btnAddBranch");              // a contact gets a parallel contact
            Assert.True(Rung.Stages[0].IsParallel);
            Click("_btnDelBranch");
            Assert.Equal("single", Rung.Stages[0].Kind);
            Assert.Single(Rung.Stages[0].Items);
            ClickCanvas(20, 70);
            Click("_btnAddBranch");              // a whole rung gets a parallel output
            Assert.Equal(2, Rung.OutputCount);
            Click("_btnDelBranch");              // the new output stays selected
            Assert.Equal(1, Rung.OutputCount);
        }

        [Fact]
        public void AnOperandChosenInTheDialogSetsTheContactAndANewAddressBecomesAVariable()
        {
            _ed.SetExternalVars(new List<WatchItem> { new WatchItem { Name = "Start", Address = "I0.0", DataType = S7DataType.Bool } });
            var created = new List<WatchItem>();
            _ed.VariableCreated += created.Add;
            // Two empty contacts, so the first can take an existing variable and the second a new
            // address.
            Load(LsStage.Single(LsItem.No("")), LsStage.Single(LsItem.No("")));
            ClickCanvas(110, 70);
            WithDialog(f => { Get<TextBox>(f, "_txtAddr").Text = "I0.0"; Get<Button>(f, "_btnOk").PerformClick(); }, () => SendKeys(Keys.Enter));
            ClickCanvas(110 + 96, 70);
            WithDialog(f => { Get<TextBox>(f, "_txtAddr").Text = "M2.3"; Get<Button>(f, "_btnOk").PerformClick(); }, () => SendKeys(Keys.Enter));
            // An address already among the external variables is shown by its name, Start; M2.3
            // has none, so it is named M2_3 and announced once through VariableCreated as a Bool.
            Assert.Equal(new[] { "Start", "M2_3" }, Rung.Stages.Select(s => s.Items[0].A));
            var w = Assert.Single(created);
            Assert.Equal("M2.3", w.Address);
            Assert.Equal(S7DataType.Bool, w.DataType);
        }

        [Fact]
        public void AMoveBoxIsTwoPinsTallAndADoubleClickEditsItsInAndOut()
        {
            _ed.SetExternalVars(new[] { "Count M0", "Scans M2", "Other M4" }.Select(v => new WatchItem { Name = v.Split(' ')[0], Address = v.Split(' ')[1], DataType = S7DataType.Int }).ToList());
            Load(LsStage.Single(LsItem.No("I0.0")));
            // A move box whose C and D hold the names Count and Scans, the variables at M0 and M2.
            Rung.Out = new LsOutput { T = "mog", C = "Count", D = "Scans" };
            _ed.LoadLadderJson(_ed.SaveJson());
            var layout = Call(_ed, "LayoutView");
            // RailR comes from the editor's layout, so the click lands 62 pixels left of the right
            // rail.
            ClickCanvas((int)layout.GetType().GetField("RailR").GetValue(layout) - 62, 105);   // the OUT pin's row
            var shown = new List<string>();
            // The dialogs opened by Enter are modal and block SendKeys, so a 100 ms timer finds
            // each open one that has no result yet, records its text box and accepts it.
            var t = new Timer { Interval = 100 };
            t.Tick += (s, e) =>                  // IN keeps its address, OUT is changed to M4
            {
                var f = Application.OpenForms.Cast<Form>().FirstOrDefault(d => d.Modal && d.DialogResult == DialogResult.None);
                if (f == null) return;
                var box = Get<TextBox>(f, f is InputBox ? "_txt" : "_txtAddr");
                shown.Add(box.Text);
                // The second dialog is the OUT pin: it is changed to M4, and disposing the timer
                // there stops further ticks.
                if (shown.Count == 2) { box.Text = "M4"; t.Dispose(); }
                ((IButtonControl)f.AcceptButton).PerformClick();
            };
            t.Start();
            SendKeys(Keys.Enter);
            // IN shows its variable name Count, while OUT shows M2, the address of Scans.
            Assert.Equal(new[] { "Count", "M2" }, shown);
            // With I0.0 on, the box copies Count, bytes 0 7 at M0 (the Int 7), to the new OUT
            // address M4.
            var memory = CompileAndScan(m => { m.WriteBytes(PlcMemory.AreaM, 0, 0, new byte[] { 0, 7 }); m.WriteBit(PlcMemory.AreaI, 0, 0, true); });
            Assert.Equal(new byte[] { 0, 7 }, memory.ReadBytes(PlcMemory.AreaM, 0, 4, 2));
        }

        [Fact]
        public void TheAddressDialogRefusesABadAddressAndANameUsedElsewhere()
        {
            using (var d = new LadderAddressDialog())
            {
                d.Init(new List<WatchItem> { new WatchItem { Name = "Start", Address = "I0.0" } }, "");
                var ok = Get<Button>(d, "_btnOk");
                // X9 is refused as an address; M0.0 is accepted, but the name Start already
                // belongs to I0.0.
                Get<TextBox>(d, "_txtAddr").Text = "X9";
                Assert.False(ok.Enabled);
                Get<TextBox>(d, "_txtAddr").Text = "M0.0";
                Get<TextBox>(d, "_txtName").Text = "Start";
                Assert.False(ok.Enabled);
                Get<TextBox>(d, "_txtName").Text = "Lamp";
                Assert.True(ok.Enabled);
            }
        }

        [Fact]
        public void DataBlockMembersGetStandardOffsets()
        {
            var db = new LsDataBlock { Name = "Data", Number = 3, Members = new List<LsDbMember>() };
            foreach (var t in new[] { "BOOL", "BOOL", "INT", "BYTE", "REAL", "ARRAY[1..10] OF BOOL", "INT" })
                db.Members.Add(new LsDbMember { Name = "m" + db.Members.Count, Type = t });
            typeof(LadderEditorControl).GetMethod("DbAssign", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { db });
            // BOOLs pack as bits from 0.0; the INT starts at the next even byte, 2; the BYTE takes
            // 4; the REAL moves to even byte 6 and fills 6 to 9; the ten-BOOL array needs bytes 10
            // and 11; the last INT starts at 12.
            Assert.Equal(new[] { "0.0", "0.1", "2.0", "4.0", "6.0", "10.0", "12.0" }, db.Members.Select(m => m.Offset + "." + m.Bit));
            // Address joins the block number, byte offset and bit.
            Assert.Equal("DB3.0.1", db.Members[1].Address);
        }

        [Fact]
        public void TextTypedInTheInlineSclEditorIsCompiledAndRuns()
        {
            Click("_btnAddSclSec");
            ClickCanvas(200, 150);               // the new section's code area, under the first rung
            Get<RichTextBox>(_ed, "_sclInline").Text = "Q0.0 := I0.0;";
            Assert.Equal("Q0.0 := I0.0;", _ed.Project.Sections[1].SclSource);
            // One Changed event for the new section and at least one for the typed text.
            Assert.True(_changed >= 2);
            var memory = CompileAndScan(m => m.WriteBit(PlcMemory.AreaI, 0, 0, true));
            Assert.True(memory.ReadBit(PlcMemory.AreaQ, 0, 0));
        }

        [Fact]
        public void MonitoringPaintsTheOutputsFlowFromTheRuntimesProbes()
        {
            _ed.SetExternalVars(new List<WatchItem> { new WatchItem { Name = "Start", Address = "I0.0", DataType = S7DataType.Bool } });
            Load(LsStage.Single(LsItem.No("Start")));
            Rung.Out.A = "Q0.0";
            var result = _ed.Compile();
            Assert.True(result.Success, string.Join("\n", result.Errors));
            var memory = new PlcMemory();
            var rt = new PlcRuntime(memory);
            rt.SetLadderProgram(result.Program);
            rt.Start();
            _ed.SetRuntime(rt);
            _ed.SetMonitoringMode(true);
            // Before I0.0 is set, the wire to the right rail is painted in the plain wire colour;
            // after one scan and RefreshActiveStates it turns live and the status label counts one
            // scan.
            Assert.Equal(CWire, WireBeforeRail());
            memory.WriteBit(PlcMemory.AreaI, 0, 0, true);
            rt.ScanOnce();
            _ed.RefreshActiveStates();
            Assert.Equal(CLive, WireBeforeRail());
            Assert.Contains("扫描 1 次", Get<Label>(_ed, "_lblStatus").Text);
        }

        [Fact]
        public void TheCompareMenuOffersEachOperandType()
        {
            ClickCanvas(20, 70);
            var gt = Get<ContextMenuStrip>(_ed, "_cmpMenu").Items.OfType<ToolStripMenuItem>().First(i => i.Text.EndsWith("CMP_GT"));
            Assert.Equal(new[] { "GT_INT", "GT_DINT", "GT_REAL", "GT_LREAL" }, gt.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
            // Choosing GT_DINT makes stage 0's first item a compare whose Cdt names DINT.
            gt.DropDownItems[1].PerformClick();
            Assert.Equal("DINT", LsTypes.CmpDtName(Rung.Stages[0].Items[0].Cdt));
        }

        [Fact]
        public void BoxTablesGiveEachBoxItsGroupAndTextAndBinaryConstantsTheirValue()
        {
            Assert.Equal("比较(3路输入)", LsTypes.BoxGroupOf("C6_ABCDEFGH"));
            Assert.Contains("NEG", LsTypes.BoxCmdsOf("逻辑运算"));
            Assert.Equal("-x", LsTypes.BoxText("NEG", "x", "", ""));
            // B## marks a binary number: 1 followed by eight zeros is 2 to the 8th, 256.
            Assert.True(LsTypes.TryNumber("B##100000000", out double v));
            Assert.Equal(256, v);
        }

        [Fact]
        public void ANewBlockClosesTheInlineSclEditor()
        {
            Click("_btnAddSclSec");
            ClickCanvas(200, 150);
            Assert.True(Get<Panel>(_ed, "_sclHost").Visible);
            _ed.GetType().GetMethod("AddBlock", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(string), typeof(int) }, null)
                .Invoke(_ed, new object[] { "DB", "Data", 2 });
            // Adding any block, here DB Data number 2, hides the inline SCL host.
            Assert.False(Get<Panel>(_ed, "_sclHost").Visible);
        }

        [Fact]
        public void AfterTheInlineSclEditorAClickOnTheRungsGivesTheKeysBackToTheCanvas()
        {
            Click("_btnAddSclSec");
            ClickCanvas(200, 150);
            Get<RichTextBox>(_ed, "_sclInline").Text = "Q0.0 := I0.0;";
            // The click on the rung numbers hands the keys back to the canvas, so Ctrl+Z reaches
            // the editor's undo and takes back the typed SCL, leaving the section empty.
            ClickCanvas(20, 70);
            SendKeys(Keys.Control | Keys.Z);
            Assert.Equal("", _ed.Project.Sections[1].SclSource);
        }

        [Fact]
        public void TheWholeToolbarFitsTheLogicTabOfTheMainWindow()
        {
            using (var f = new FrmMain())
            {
                f.Show();
                var ladder = Get<LadderEditorControl>(Get<LogicEditorControl>(f, "_logic"), "_ladder");
                Assert.True(Get<Button>(ladder, "_btnDelete").Right <= Get<Panel>(ladder, "_top").ClientSize.Width);
                f.Close();
            }
        }

        /// <summary>
        /// CLive is the colour expected on a wire carrying power, CWire on an unpowered one.
        /// </summary>
        private static readonly Color CLive = Color.FromArgb(22, 163, 74), CWire = Color.FromArgb(151, 161, 176);

        /// <summary>Paints the canvas and reads the wire between the first rung's coil and the right rail.</summary>
        private Color WireBeforeRail()
        {
            var canvas = Get<Panel>(_ed, "_canvas");
            var layout = Call(_ed, "LayoutView");
            int rail = (int)layout.GetType().GetField("RailR").GetValue(layout);
            // Paints into an off-screen bitmap by calling Canvas_Paint directly, so the result
            // does not depend on the window having been drawn.
            using (var bmp = new Bitmap(canvas.Width, canvas.Height))
            using (var g = Graphics.FromImage(bmp))
            {
                Call(_ed, "Canvas_Paint", canvas, new PaintEventArgs(g, canvas.ClientRectangle));
                // Samples 8 pixels left of the right rail on the main row at y 70; rebuilding the
                // Color from its ARGB value lets it equal colours made with Color.FromArgb, since
                // Color equality also compares name state.
                return Color.FromArgb(bmp.GetPixel(rail - 8, 70).ToArgb());
            }
        }

    }
}
