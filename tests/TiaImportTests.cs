/*
 * Checks the import of PLC programs, from the project under stubs/TiaPortal and from small
 * hand-written XML, into ladder JSON, watch items and SCL blocks. Each test gets a registry entry
 * under TiaOpenness.RegistryPath for version 98.0 pointing at the base assembly in the stub's bin
 * folder; Dispose removes it, clears S7SIM_TIA_PROJECT and deletes the temporary folder if one was
 * made. Setting S7SIM_TIA_PROJECT to the DemoProject folder gives the importer a running project;
 * without it none is found. Converted projects are deserialized and compared part by part, and one
 * is compiled and run scan by scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static zenrelin.S7Simulator.Tests.MainWindowServerTests;

namespace zenrelin.S7Simulator.Tests
{
    /// <summary>
    /// Import from TIA Portal against the stand-in of stubs/TiaPortal (built through the test project's
    /// reference), registered in Mono's registry as Openness 98.0; S7SIM_TIA_PROJECT "starts" TIA Portal.
    /// </summary>
    public class TiaImportTests : IDisposable
    {
        /// <summary>
        /// CodeBase gives the test assembly's location as a URI; the stubs folder lies four levels
        /// above its folder.
        /// </summary>
        private static readonly string Stub = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(TiaImportTests).Assembly.CodeBase).LocalPath), "../../../../stubs/TiaPortal"));
        private static readonly string Demo = Path.Combine(Stub, "DemoProject");
        private const string Key = TiaOpenness.RegistryPath + @"\98.0";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "s7sim-tia-" + Guid.NewGuid().ToString("N"));

        public TiaImportTests()
        {
            // The PublicAPI subkey sits inside the 98.0 key that Dispose deletes as a whole.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Key + @"\PublicAPI\98.0.0.0"))
                k.SetValue("Siemens.Engineering", Path.Combine(Stub, "bin", TiaOpenness.BaseAssembly));
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Key);
            Environment.SetEnvironmentVariable("S7SIM_TIA_PROJECT", null);
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void TheMenuImportsThePickedPlcAsANewProject()
        {
            // Set in this process, so the window's importer sees the demo project.
            Environment.SetEnvironmentVariable("S7SIM_TIA_PROJECT", Demo);
            string summaryCaption = null;
            using (var f = new FrmMain())
            {
                f.Show();
                // Polls modal forms every 100 ms; the progress form is left to finish on its own.
                var t = new Timer { Interval = 100 };
                t.Tick += (s, e) =>
                {
                    // Any modal form other than the PLC selection is taken as the summary: its
                    // caption is kept, the timer disposed and the form closed, which lets the menu
                    // click return.
                    foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => x.Modal && !(x is TiaExportProgressForm)).ToList())
                    {
                        if (d is PlcSelectionForm)
                        {
                            ListBox list = d.Controls.OfType<ListBox>().Single();
                            // Picks PLC_1 by name among the listed PlcUnit items, then accepts.
                            list.SelectedIndex = list.Items.Cast<PlcUnit>().ToList().FindIndex(u => u.Name == "PLC_1");
                            ((IButtonControl)d.AcceptButton).PerformClick();
                        }
                        else { summaryCaption = d.Text; t.Dispose(); d.Close(); }
                    }
                };
                // Started before the click, because the click runs the modal dialogs and returns
                // only once they close.
                t.Start();
                ((ToolStripMenuItem)f.MainMenuStrip.Items[0]).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text.Contains("TIA Portal")).PerformClick();

                Assert.Equal("从 TIA Portal 导入", summaryCaption);
                // The title joins the project and PLC names with an underscore.
                Assert.Equal("DemoProject_PLC_1 - S7 Simulator", f.Text);
                List<WatchItem> items = Get<WatchControl>(f, "_watch").GetItems();
                Assert.Equal(new[] { "Start", "Stop", "Motor", "Lamp", "Speed", "Result", "Scans" }, items.Select(w => w.Name));
                // Speed, the fifth watch item, sits at M10.
                Assert.Equal("M10", items[4].Address);
                LsProject ls = JsonConvert.DeserializeObject<LsProject>(Get<LogicEditorControl>(f, "_logic").GetLadderJson());
                Assert.Equal("Main", ls.MainObName);
                Assert.Equal(new[] { "Calc", "Count" }, ls.Blocks.Select(b => b.Name));
                f.Close();
            }
        }

        [Fact]
        public void WithNoTiaPortalRunningTheImportFailsWithItsReasonLogged()
        {
            var log = new List<string>();
            var summary = new TiaImportSummary();
            PlcProject p = null;
            // Run picks the first PLC offered and sends each log line both to the list and to the
            // progress form, which ends with Abort when no project is running.
            using (var dlg = new TiaExportProgressForm("导入", progress => TiaImporter.Run(plcs => plcs[0], l => { log.Add(l); progress(l); }, summary, out p)))
                Assert.Equal(DialogResult.Abort, dlg.ShowDialog());
            // No project comes out, and the last log line gives the reason.
            Assert.Null(p);
            Assert.StartsWith("没有正在运行的 TIA Portal", log.Last());
            Assert.False(summary.Ok);
            Assert.Equal("未导入任何内容。", summary.Short);
        }

        [Fact]
        public void TheStandInsXmlConvertsWithTheSummarysCounts()
        {
            var s = new TiaImportSummary { ProjectName = "Demo" };
            // Converts the exported PLC_1 folder directly, with no dialogs or registry.
            PlcProject p = TiaImporter.Convert(Path.Combine(Demo, "PLC_1"), s, l => { });

            // tags, DB, members, LAD blocks, rungs, parts, calls, unsupported, ignored networks, SCL blocks, warnings
            Assert.Equal(new[] { 7, 1, 4, 1, 6, 14, 2, 1, 1, 2, 0 }, new[] { s.TagCount, s.DbCount, s.DbMemberCount, s.BlockCount,
                s.RungCount, s.PartCount, s.CallCount, s.UnsupCount, s.IgnoredNetCount, s.SclBlockCount, s.WarnCount });
            // Ok is false although WarnCount is 0; the two messages are the skipped part and the
            // skipped network.
            Assert.False(s.Ok);
            Assert.Equal(new[] { "Main 网络 5：不支持的元件 SCALE_X，已跳过。", "Main 网络 6：空网络，已跳过。" }, s.Messages);
            // TagTypes pairs each tag name with its data type.
            Assert.Contains(new KeyValuePair<string, string>("Speed", "Int"), s.TagTypes);

            LsProject ls = JsonConvert.DeserializeObject<LsProject>(p.LadderJson);
            // One section per network; an untitled one is named after its block and number, as
            // Main network 3.
            Assert.Equal(new[] { "电机启停", "指示", "Main 网络 3", "延时", "量程", "计数" }, ls.Sections.Select(x => x.Name));
            LsRung motor = ls.Sections[0].Rungs.Single();   // (Start || Motor) && !Stop -> Motor
            Assert.Equal(new[] { "Start", "Motor" }, motor.Stages[0].Items.Select(i => i.A));
            Assert.True(motor.Stages[0].IsParallel);
            Assert.Equal("nc Stop", motor.Stages[1].Items[0].T + " " + motor.Stages[1].Items[0].A);
            Assert.Equal("coil Motor", motor.Out.T + " " + motor.Out.A);
            LsRung lamp = ls.Sections[1].Rungs.Single();    // two outputs in parallel
            // The compare keeps its operator and both operands as text, the DB member by symbolic
            // name.
            Assert.Equal("cmp GT Data.Setpoint 100", string.Join(" ", lamp.Stages[1].Items[0].T, lamp.Stages[1].Items[0].Op, lamp.Stages[1].Items[0].A, lamp.Stages[1].Items[0].B));
            // The second output becomes the rung's single parallel output.
            Assert.Equal("set Data.Busy", lamp.Parallel.Single().T + " " + lamp.Parallel.Single().A);
            LsOutput call = ls.Sections[2].Rungs.Single().Out;
            Assert.Equal("call Calc In=Speed Out=Result", call.T + " " + call.A + " " + string.Join(" ", call.Args.Select(a => a.Name + "=" + a.Value)));
            LsRung delay = ls.Sections[3].Rungs.Single();   // the coil on the timer's Q is chained after it
            // The timer call names its instance DB and keeps PT as the literal T#5S.
            Assert.Equal("TON Instance=Delay_DB PT=T#5S", delay.Out.A + " " + string.Join(" ", delay.Out.Args.Select(a => a.Name + "=" + a.Value)));
            Assert.Equal("relay coil Data.Ready", delay.Out.R + " " + delay.Chain.Single().T + " " + delay.Chain.Single().A);
            // The unsupported part stays as an un output, so its section is kept.
            Assert.Equal("un SCALE_X", ls.Sections[4].Rungs.Single().Out.T + " " + ls.Sections[4].Rungs.Single().Out.A);
            LsOutput move = ls.Sections[5].Rungs.Single().Chain.Single();   // MOVE #tmp -> Scans, after the FB call
            Assert.Equal("mog #tmp Scans", move.T + " " + move.C + " " + move.D);

            LsBlock calc = ls.Blocks[0];
            // Statements are rebuilt one per line, joined by a bare \n, with END_IF closing the
            // IF.
            Assert.Equal("#Out := #In * 2;\nIF #Out > 1000 THEN\n#Out := 1000;\nEND_IF;", calc.SclSource);
            Assert.Equal(new[] { "In VAR_INPUT", "Out VAR_OUTPUT" }, calc.LocalVars.Select(v => v.Name + " " + v.Kind));
            Assert.Equal(new[] { "Count VAR_OUTPUT", "n CONSTANT" }, ls.Blocks[1].LocalVars.Select(v => v.Name + " " + v.Kind));   // a Static is kept in the FB's frame
            // The MOVE's #tmp is the last of the project's local variables, as VAR_TEMP.
            Assert.Equal("tmp VAR_TEMP", ls.LocalVars.Last().Name + " " + ls.LocalVars.Last().Kind);
            // Both Bool members share byte 0 as bits 0 and 1; Setpoint starts at byte 2 and Total
            // at byte 4.
            Assert.Equal(new[] { "Ready 0.0", "Busy 0.1", "Setpoint 2.0", "Total 4.0" }, ls.DataBlocks.Single().Members.Select(m => m.Name + " " + m.Offset + "." + m.Bit));
            // Watch items give the compiler the external variables, so tags resolve to addresses.
            LogicCompileResult compiled = LsCompiler.Compile(ls, ExternalVars.FromWatchItems(p.WatchItems));
            Assert.True(compiled.Success, string.Join("\n", compiled.Errors));
            var rt = new PlcRuntime(new PlcMemory());         // and runs: Start latches Motor, Data.Ready follows the TON's Q after 5 s
            rt.SetLadderProgram(compiled.Program);
            // After one scan with I0.0 set, Q0.0 must be 1 and GetStatus must report no error.
            rt.WriteVar(V("I0.0"), 1);
            rt.Step();
            rt.GetStatus(out _, out _, out _, out string error);
            Assert.Null(error);
            Assert.Equal(1, rt.ReadVar(V("Q0.0")));
            // 49 more scans make 50 with DB1.DBX0.0 still 0; the 51st scan sets it.
            for (int i = 1; i < 50; i++) rt.Step();
            Assert.Equal(0, rt.ReadVar(V("DB1.DBX0.0")));
            rt.Step();
            Assert.Equal(1, rt.ReadVar(V("DB1.DBX0.0")));
            // M14 counts every scan, 51 in all.
            Assert.Equal(51, rt.ReadVar(V("M14", LogicVarType.Int)));   // the FB's static counts the scans
        }

        [Fact]
        public void ANetworkItCannotConvertIsSkippedAndACallOutsideTheExportIsUnsupported()
        {
            Directory.CreateDirectory(_dir);
            // Network 1 calls an FB with no block in the folder; network 2 feeds an O part with
            // one contact on in2 and two contacts in series on in1.
            File.WriteAllText(Path.Combine(_dir, "Fc.xml"), "<Document><SW.Blocks.FC><AttributeList><Name>Fc</Name><Number>2</Number><ProgrammingLanguage>LAD</ProgrammingLanguage></AttributeList><ObjectList>"
                + Network("<Call UId='1'><CallInfo Name='PID_Compact' BlockType='FB' /></Call>", "<Wire><Powerrail /><NameCon UId='1' Name='en' /></Wire>")
                // a parallel leg of two contacts in series
                + Network("<Part Name='Contact' UId='1' /><Part Name='Contact' UId='2' /><Part Name='Contact' UId='3' /><Part Name='O' UId='4' /><Part Name='Coil' UId='5' />",
                    "<Wire><Powerrail /><NameCon UId='1' Name='in' /><NameCon UId='3' Name='in' /></Wire><Wire><NameCon UId='1' Name='out' /><NameCon UId='2' Name='in' /></Wire>"
                    + "<Wire><NameCon UId='2' Name='out' /><NameCon UId='4' Name='in1' /></Wire><Wire><NameCon UId='3' Name='out' /><NameCon UId='4' Name='in2' /></Wire>"
                    + "<Wire><NameCon UId='4' Name='out' /><NameCon UId='5' Name='in' /></Wire>")
                + "</ObjectList></SW.Blocks.FC></Document>");
            var s = new TiaImportSummary();
            PlcProject p = TiaImporter.Convert(_dir, s, l => { });

            // The call's network still yields one rung, marked unsupported, while the second
            // network is dropped, so no parts or calls are counted.
            Assert.Equal(new[] { 1, 1, 0, 0, 1, 1 }, new[] { s.BlockCount, s.RungCount, s.PartCount, s.CallCount, s.UnsupCount, s.IgnoredNetCount });
            Assert.Equal(new[] { "Fc 网络 1：调用的块 PID_Compact 不在导出里，已跳过。", "Fc 网络 2：并联支路里有串联或嵌套的元件，已跳过。" }, s.Messages);
            Assert.True(JsonConvert.DeserializeObject<LsProject>(p.LadderJson).Blocks.Single().Rungs.Single().Out.Unsup);
        }

        [Fact]
        public void AnSclBlockKeepsItsNamesAndWritesACaseOnce()
        {
            Directory.CreateDirectory(_dir);
            // An SCL FC with one IF and one CASE whose statement carries no case label.
            File.WriteAllText(Path.Combine(_dir, "Fc.xml"), "<Document><SW.Blocks.FC><AttributeList><Name>Fc</Name><Number>2</Number><ProgrammingLanguage>SCL</ProgrammingLanguage></AttributeList><ObjectList>"
                + "<SW.Blocks.CompileUnit><AttributeList><NetworkSource><StructuredText><StructuredBody><IF localId='1'><Condition>#m = 1</Condition><Block>#LOG2 := TANK_SIN3</Block></IF>"
                + "<CASE localId='2'><Expression>#m</Expression><Statements><Assign localId='3'><Target>#x</Target><Value>5</Value></Assign></Statements></CASE></StructuredBody></StructuredText>"
                + "</NetworkSource><ProgrammingLanguage>SCL</ProgrammingLanguage></AttributeList></SW.Blocks.CompileUnit></ObjectList></SW.Blocks.FC></Document>");
            PlcProject p = TiaImporter.Convert(_dir, new TiaImportSummary(), l => { });
            // The expected text keeps LOG2 and TANK_SIN3 as written, ends the IF body with a
            // semicolon and writes CASE and END_CASE once each.
            Assert.Equal("IF #m = 1 THEN\n#LOG2 := TANK_SIN3;\nEND_IF;\nCASE #m OF\n    #x: #x := 5;\n    END_CASE;", JsonConvert.DeserializeObject<LsProject>(p.LadderJson).Blocks.Single().SclSource);
        }

        [Fact]
        public void TheTiaSelfTestReachesTheStandInsPlcs()
        {
            // The child inherits the variable and so sees the demo project.
            Environment.SetEnvironmentVariable("S7SIM_TIA_PROJECT", Demo);
            Assert.Equal(0, MainRunner.Run(out string text, "53568"));
            // The output lists both PLCs of the demo project.
            Assert.Contains("53478TIA Portal PLC1472PLC_1, PLC_2", text);
        }

        private static string Network(string parts, string wires)
        {
            // Wraps parts and wires in one LAD compile unit; each wire end names a part by UId.
            return "<SW.Blocks.CompileUnit><AttributeList><NetworkSource><FlgNet><Parts>" + parts + "</Parts><Wires>" + wires
                + "</Wires></FlgNet></NetworkSource><ProgrammingLanguage>LAD</ProgrammingLanguage></AttributeList></SW.Blocks.CompileUnit>";
        }
    }
}
