/*
 * Drives the main window and the packet log with hand-built S7 frames sent over real sockets, then
 * reads the results back from the window's grids, its log list and the packet log file. The static
 * helpers from MainWindowServerTests start the server on a free port, find named controls and pump
 * messages until a condition holds, so UI updates raised off the UI thread can land before the
 * asserts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static zenrelin.S7Simulator.Tests.MainWindowServerTests;

namespace zenrelin.S7Simulator.Tests
{
    public class ClientsTests
    {
        /// <summary>
        /// Builds a write job whose last two data bytes are a and b; the window later shows it as M
        /// 10.0 with 2 bytes, and the packet log prints the bytes in hex, e.g. AB CD.
        /// </summary>
        private static byte[] WriteM10(byte a, byte b)
        {
            return RawS7Client.Job(new byte[] { 5, 1 }.Concat(RawS7Client.Item(2, 2, 0, 0x83, 80)).ToArray(), new byte[] { 0, 4, 0, 16, a, b });
        }

        [Fact]
        public void MainWindowListsTwoClientsWithTheirLastOperationAndDropsTheSelectedOne()
        {
            using (var f = new FrmMain())
            {
                S7DeviceServer server = MainWindowServerTests.ShowOnFreePort(f);
                Get<TabControl>(f, "_bottom").SelectedIndex = 1;
                var list = Get<ClientListControl>(f, "_clients");
                var grid = Get<DataGridView>(list, "_grid");
                using (var a = new RawS7Client(server.Port))
                using (var b = new RawS7Client(server.Port))
                {
                    a.Connect();
                    b.Connect();
                    a.Pdu(RawS7Client.Read(RawS7Client.Item(2, 4, 1, 0x84, 16)));
                    b.Pdu(WriteM10(0x12, 0x34));
                    // Waits until both clients have a row and the second row shows the write; the
                    // read asked for 4 bytes and the write carried 2, which the Col5 and Col6
                    // cells below hold.
                    Pump(() => grid.Rows.Count == 2 && "写 M 10.0（2字节）".Equals(grid.Rows[1].Cells[2].Value));
                    Assert.Equal("读 DB1 2.0（4字节）", grid.Rows[0].Cells[2].Value);
                    Assert.Equal(4, grid.Rows[0].Cells["Col5"].Value);
                    Assert.Equal(2, grid.Rows[1].Cells["Col6"].Value);

                    // The selection has to outlive the timer's refreshes until the click.
                    grid.CurrentCell = grid.Rows[1].Cells[0];
                    // Pumps for 1.2 seconds with row 1 current, so any refreshes in that time run
                    // before the disconnect button reads the selection.
                    DateTime later = DateTime.Now.AddMilliseconds(1200);
                    Pump(() => DateTime.Now > later);
                    Get<Button>(list, "_btnDisconnect").PerformClick();
                    Pump(() => grid.Rows.Count == 1);
                    // Only client b, on row 1, was dropped: the row left has 1 in its first cell.
                    Assert.Equal(1, server.ClientCount);
                    Assert.Equal(1, grid.Rows[0].Cells[0].Value);
                    Assert.False(server.WakeDispose(2));
                }
                // The log line for the button's disconnect arrives asynchronously, so it is
                // awaited before its exact wording is asserted.
                Pump(() => Get<ListBox>(f, "_log").Items.Cast<string>().Any(s => s.Contains("已由本机断开")));
                Assert.Contains(Get<ListBox>(f, "_log").Items.Cast<string>(), s => s.Contains("已断开（已由本机断开）"));
                Assert.Equal(0, server.Stats.ProtocolErrors);
                f.Close();
            }
        }

        [Fact]
        public void MainWindowLogsEachPacketInTheListAndTheFile()
        {
            // The file sits beside the test binaries and can hold lines from earlier runs, so only
            // lines carrying this run's remote address are counted.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packets.log");
            using (var f = new FrmMain())
            {
                S7DeviceServer server = MainWindowServerTests.ShowOnFreePort(f);
                var grid = Get<DataGridView>(Get<PacketLogControl>(f, "_packets"), "_grid");
                string remote;
                using (var c = new RawS7Client(server.Port))
                {
                    c.Connect();
                    c.Pdu(WriteM10(0xAB, 0xCD));
                    remote = server.GetClients().Single().Remote;
                    // Connect itself exchanges one request and response, and the write adds a
                    // second pair, giving four rows.
                    Pump(() => grid.Rows.Count == 4);
                }
                Assert.Equal(new[] { "请求", "响应", "请求", "响应" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[2].Value));
                Assert.Equal("写变量", grid.Rows[2].Cells[5].Value);
                Assert.Contains("M 10.0 BYTE×2 = AB CD", (string)grid.Rows[2].Cells[7].Value);
                Assert.Equal(S7PduType.AckData, grid.Rows[3].Cells[4].Value);
                Assert.Equal(4, File.ReadAllLines(file).Count(line => line.Contains(remote)));
                f.Close();
            }
        }

        [Fact]
        public void PacketLogKeepsTheNewestLinesAndFiltersByDirectionAndText()
        {
            string file = Path.GetTempFileName();
            using (var form = new Form())
            {
                var log = new PacketLogControl();
                form.Controls.Add(log);
                form.Show();
                log.Init(5, file);
                var grid = Get<DataGridView>(log, "_grid");
                // Records are appended from a thread that is not the UI thread; the grid shows
                // them only after Pump lets the UI thread run.
                var feeder = new Thread(() =>
                {
                    for (int i = 1; i <= 8; i++)
                        log.Append(new S7PacketRecord { Index = i, Direction = i % 2 == 1 ? "请求" : "响应", ClientAddress = "127.0.0.1:500" + i });
                });
                feeder.Start();
                feeder.Join();
                Pump(() => grid.Rows.Count == 5);
                Assert.Equal(new long[] { 4, 5, 6, 7, 8 }, grid.Rows.Cast<DataGridViewRow>().Select(r => (long)r.Cells[0].Value));
                Assert.Equal(8, File.ReadAllLines(file).Length);

                // Filter index 1 keeps the odd records, whose direction is 请求: among 4 to 8 that
                // leaves 5 and 7, with no pumping needed.
                Get<ComboBox>(log, "_cboFilter").SelectedIndex = 1;
                Assert.Equal(new long[] { 5, 7 }, grid.Rows.Cast<DataGridViewRow>().Select(r => (long)r.Cells[0].Value));
                Get<TextBox>(log, "_txtSearch").Text = "5007";
                Assert.Equal(new long[] { 7 }, grid.Rows.Cast<DataGridViewRow>().Select(r => (long)r.Cells[0].Value));
            }
            File.Delete(file);
        }
    }
}
