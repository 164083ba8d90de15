/*
 * Runs the program in a child mono process with chosen arguments and checks its exit code,
 * standard output and the files it changes; the main window and the Ui factories are also checked
 * in-process. MainRunner quotes the assembly path and each argument, reads all output before
 * waiting for exit, and returns the exit code. WindowsHostBranchTests points S7SIM_HOST_DIR at a
 * fresh temporary folder with groups and services subfolders before each test; the child inherits
 * it, and the tests create or read files there to choose and observe the branch taken.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace zenrelin.S7Simulator.Tests
{
    /// <summary>Runs the program as the command line does (mono S7Simulator.exe args) and returns its exit code and output.</summary>
    internal static class MainRunner
    {
        internal static int Run(out string output, params string[] args)
        {
            // Each argument is wrapped in double quotes so a path with spaces stays one argument.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(FrmMain).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (Process p = Process.Start(psi))
            {
                // Reading all output before WaitForExit keeps a full pipe from blocking the child
                // while the parent waits.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }

    public class StartTests
    {
        [Fact]
        public void MainWindowOpensAndCloses()
        {
            using (var f = new FrmMain())
            {
                f.Show();
                Application.DoEvents();
                Assert.True(f.Visible);
                TextBox port = MainWindowServerTests.Get<ToolStripTextBox>(f, "_txtPort").TextBox;
                // 65535 measured in the box's own font is the widest port text.
                Assert.True(port.ClientSize.Width >= TextRenderer.MeasureText("65535", port.Font).Width, "the port box shows a five-digit port");
                f.Close();
            }
        }

        [Fact]
        public void UiFactoriesKeepTheDefaultWidthForZero()
        {
            // Width 0 must leave each control at the width of a newly made control of its type.
            Assert.Equal(new TextBox().Width, Ui.Txt(0, "").Width);
            Assert.Equal(new ComboBox().Width, Ui.Combo(0, null, 0).Width);
            Assert.Equal(new NumericUpDown().Width, Ui.Num(0, 0, 9, 0).Width);
        }

        [Fact]
        public void SclSelfTestBranchPassesTheLexer()
        {
            // This argument alone must exit 0 and print the lexer line.
            int rc = MainRunner.Run(out string text, "53438");
            Assert.Equal(0, rc);
            Assert.Contains("53478SclLexer", text);
        }

        [Fact]
        public void TiaSelfTestListsARegisteredApi()
        {
            // A unique folder per run holds an empty file named as the base assembly.
            string dir = Path.Combine(Path.GetTempPath(), "s7sim-tia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, TiaOpenness.BaseAssembly), "");
            // A registration under version 99.1 points the named value at that empty file.
            string key = TiaOpenness.RegistryPath + @"\99.1\PublicAPI\V99.1";
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue("Siemens.Engineering", Path.Combine(dir, TiaOpenness.BaseAssembly));
            try
            {
                int rc = MainRunner.Run(out string text, "53568");
                // Both output lines must name the folder, showing the registered path was found.
                Assert.Contains("53478Openness API1472" + dir, text);
                Assert.Contains("14721536729929821537263720" + dir, text);
                Assert.Equal(1, rc); // the empty base assembly does not load, so the PLC list check fails
            }
            finally
            {
                // Removes the whole 99.1 tree even when an assert failed.
                Registry.LocalMachine.DeleteSubKeyTree(TiaOpenness.RegistryPath + @"\99.1");
            }
        }
    }

    public class WindowsHostBranchTests : IDisposable
    {
        private readonly string _host = Path.Combine(Path.GetTempPath(), "s7sim-host-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// GetTempFileName creates the empty file the child writes its result into.
        /// </summary>
        private readonly string _result = Path.GetTempFileName();

        public WindowsHostBranchTests()
        {
            // Set in this process so every child MainRunner starts inherits it.
            Environment.SetEnvironmentVariable("S7SIM_HOST_DIR", _host);
            Directory.CreateDirectory(Path.Combine(_host, "groups"));
            Directory.CreateDirectory(Path.Combine(_host, "services"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("S7SIM_HOST_DIR", null);
            Directory.Delete(_host, true);
            File.Delete(_result);
        }

        [Fact]
        public void OpennessGroupBranchAddsTheUserOrReportsNoGroup()
        {
            // With no group file the run exits 1 and writes a result starting with 0; a leading
            // byte order mark is trimmed first.
            Assert.Equal(1, MainRunner.Run(out _, "53368", _result));
            Assert.StartsWith("0", File.ReadAllText(_result).TrimStart('\uFEFF'));

            // An empty group file makes the group exist; the run then exits 0, writes 1 and adds
            // the current user name to that file.
            File.WriteAllText(Path.Combine(_host, "groups", OpennessGroup.GroupName), "");
            Assert.Equal(0, MainRunner.Run(out _, "53368", _result));
            Assert.StartsWith("1", File.ReadAllText(_result).TrimStart('\uFEFF'));
            Assert.Contains(Environment.UserName, File.ReadAllText(Path.Combine(_host, "groups", OpennessGroup.GroupName)));
        }

        [Fact]
        public void S7DosBranchTogglesTheService()
        {
            string svc = Path.Combine(_host, "services", S7DosService.ServiceName);
            // With no service file the run exits 1; once the file says Running, each run exits 0
            // and flips it between Stopped and Running.
            Assert.Equal(1, MainRunner.Run(out _, "53408", _result));
            File.WriteAllText(svc, "Running");
            Assert.Equal(0, MainRunner.Run(out _, "53408", _result));
            Assert.Equal("Stopped", File.ReadAllText(svc));
            Assert.Equal(0, MainRunner.Run(out _, "53408", _result));
            Assert.Equal("Running", File.ReadAllText(svc));
        }
    }
}
