/*
 * Exercises the device server over real TCP on the loopback interface. RawS7Client writes
 * hand-built TPKT/COTP frames and S7 PDUs, waits for each reply and returns it, and the tests
 * compare reply bytes, the shared PlcMemory and the server's Stats, client list and packet
 * records. Each ServerTests instance starts its own server on port 0 with a fresh PlcMemory and
 * disposes it afterwards, and each client calls Connect before sending any other PDU.
 * MainWindowServerTests holds the reflection and message-loop helpers that the other test files
 * import with using static, and drives the main window's menu to serve on a free port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static zenrelin.S7Simulator.Tests.MainWindowServerTests;

namespace zenrelin.S7Simulator.Tests
{
    /// <summary>A raw ISO-on-TCP S7 client: TPKT/COTP frames and S7 PDUs built by hand.</summary>
    internal sealed class RawS7Client : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;

        internal RawS7Client(int port)
        {
            // The 5 s ReceiveTimeout makes a reply that never comes fail the test with an
            // IOException from Read instead of hanging.
            _tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
            _stream = _tcp.GetStream();
        }

        /// <summary>Connection request to TSAP 01 02 (PG, rack 0, slot 2), then setup communication asking for a PDU of 2000 bytes.</summary>
        internal byte[] Connect()
        {
            // COTP connection request: length indicator 0x11 counts the 17 bytes after it, 0xE0 is
            // the request code, source reference 1, class 0, then parameters C0 (TPDU size code
            // 0x0A), C1 source TSAP 01 00 and C2 destination TSAP 01 02.
            byte[] cc = Frame(new byte[] { 0x11, 0xE0, 0, 0, 0, 1, 0, 0xC0, 1, 0x0A, 0xC1, 2, 1, 0, 0xC2, 2, 1, 2 });
            // Byte 1 of the reply is the TPDU code; 0xD0 is a connection confirm, so a refused
            // request fails here before setup is sent.
            Assert.Equal(0xD0, cc[1]);
            // Setup communication parameter: function F0, a reserved byte, one outstanding job
            // each way, and 0x07D0 = 2000 as the asked PDU size; the server's answer is returned
            // for the caller to check.
            return Pdu(Job(new byte[] { 0xF0, 0, 0, 1, 0, 1, 0x07, 0xD0 }, new byte[0]));
        }

        /// <summary>
        /// Sends one S7 PDU inside a single COTP data TPDU and returns the reply's S7 bytes,
        /// relying on the reply coming back as one frame with the same 3-byte data header.
        /// </summary>
        internal byte[] Pdu(byte[] s7)
        {
            // 2 is the length indicator, F0 the data TPDU code and 80 marks the last unit, so
            // nothing is segmented.
            byte[] dt = Frame(new byte[] { 2, 0xF0, 0x80 }.Concat(s7).ToArray());
            return dt.Skip(3).ToArray();
        }

        /// <summary>
        /// Writes one TPKT frame (version 3, reserved 0, big-endian total length including the 4
        /// header bytes) and reads exactly one frame back, returning its payload without the
        /// header.
        /// </summary>
        private byte[] Frame(byte[] cotp)
        {
            int len = cotp.Length + 4;
            _stream.Write(new byte[] { 3, 0, (byte)(len >> 8), (byte)len }.Concat(cotp).ToArray(), 0, len);
            byte[] head = Read(4);
            // The reply's own length field sets how much to read; a header 03 00 00 16 leaves 0x16
            // - 4 = 18 bytes.
            return Read(((head[2] << 8) | head[3]) - 4);
        }

        private byte[] Read(int n)
        {
            var buf = new byte[n];
            // Read may return fewer bytes than asked, so the loop keeps reading until all n bytes
            // are in buf.
            for (int got = 0; got < n; got += _stream.Read(buf, got, n - got)) { }
            return buf;
        }

        /// <summary>
        /// Job header: protocol 0x32, ROSCTR 1, fixed PDU reference 7, then parameter and data
        /// lengths. Only the low byte of each length is filled, so par and data must each stay
        /// under 256 bytes.
        /// </summary>
        internal static byte[] Job(byte[] par, byte[] data)
        {
            return new byte[] { 0x32, 1, 0, 0, 0, 7, 0, (byte)par.Length, 0, (byte)data.Length }.Concat(par).Concat(data).ToArray();
        }

        /// <summary>Item: 12 0A 10, transport size, count, DB, area, bit address.</summary>
        internal static byte[] Item(byte ts, int count, int db, byte area, int bit)
        {
            // DB is two bytes and the address three; bit is a bit address, so byte 10 of a DB is
            // 80 and M5.3 is 5 * 8 + 3 = 43. Only the low byte of count is set.
            return new byte[] { 0x12, 0x0A, 0x10, ts, 0, (byte)count, (byte)(db >> 8), (byte)db, area, (byte)(bit >> 16), (byte)(bit >> 8), (byte)bit };
        }

        internal static byte[] Read(params byte[][] items)
        {
            // Function 4 reads variables; the item count is followed by the items end to end, with
            // an empty data section.
            return Job(new byte[] { 4, (byte)items.Length }.Concat(items.SelectMany(i => i)).ToArray(), new byte[0]);
        }

        public void Dispose() { _tcp.Close(); }
    }

    public class ServerTests : IDisposable
    {
        private readonly PlcMemory _memory = new PlcMemory();
        private readonly S7DeviceServer _server;

        public ServerTests()
        {
            _server = new S7DeviceServer(_memory);
            // Port 0 lets the system choose a free port, which the tests read back through
            // _server.Port.
            _server.Start(0);
        }

        public void Dispose() { _server.Dispose(); }

        /// <summary>
        /// Skips the 12-byte ack header (error class and code included) and the 2-byte parameter
        /// (function and item count) of a read or write answer, leaving the per-item data.
        /// </summary>
        private static byte[] Data(byte[] s7) { return s7.Skip(14).ToArray(); }

        [Fact]
        public void ClientNegotiatesThePduAndReadsAndWritesEveryAreaAndABit()
        {
            using (var c = new RawS7Client(_server.Port))
            {
                byte[] setup = c.Connect();
                // The answer is an ack (ROSCTR 3) with error 0 0 and the same setup parameter, but
                // with PDU size 0x03C0 = 960 instead of the asked 2000.
                Assert.Equal(new byte[] { 0x32, 3, 0, 0, 0, 7, 0, 8, 0, 0, 0, 0, 0xF0, 0, 0, 1, 0, 1, 0x03, 0xC0 }, setup);

                // DB1.DBW10 = 12 34 and M5.3 = 1 in one request.
                byte[] par = new byte[] { 5, 2 }.Concat(RawS7Client.Item(4, 1, 1, 0x84, 80)).Concat(RawS7Client.Item(1, 1, 0, 0x83, 43)).ToArray();
                // Write data per item: return byte 0, transport size, length in bits, value. The
                // word item is 4, 16 bits, 12 34; the bit item is 3, 1 bit, 1. No fill byte
                // follows the first item because its value length is even.
                byte[] w = c.Pdu(RawS7Client.Job(par, new byte[] { 0, 4, 0, 16, 0x12, 0x34, 0, 3, 0, 1, 1 }));
                // One 0xFF success code per written item.
                Assert.Equal(new byte[] { 0xFF, 0xFF }, Data(w));
                // The test expects the write to be in memory as soon as the answer has arrived.
                Assert.Equal(new byte[] { 0x12, 0x34 }, _memory.GetDb(1).Skip(10).Take(2));
                Assert.True(_memory.ReadBit(PlcMemory.AreaM, 0, 43, out bool bit) && bit);

                // Here Write takes area, DB number, bit offset, bit length and data, so bit
                // offsets 0, 8 and 16 are bytes 0, 1 and 2 of I, Q and M.
                _memory.Write(PlcMemory.AreaI, 0, 0, 8, new byte[] { 0x11 });
                _memory.Write(PlcMemory.AreaQ, 0, 8, 8, new byte[] { 0x22 });
                _memory.Write(PlcMemory.AreaM, 0, 16, 8, new byte[] { 0x33 });
                // One byte each of I, Q and M, the bit M5.3 and two bytes of DB1 from byte 10,
                // which ties area codes 0x81 to 0x84 to AreaI, AreaQ, AreaM and AreaDB.
                byte[] r = c.Pdu(RawS7Client.Read(RawS7Client.Item(2, 1, 0, 0x81, 0), RawS7Client.Item(2, 1, 0, 0x82, 8),
                    RawS7Client.Item(2, 1, 0, 0x83, 16), RawS7Client.Item(1, 1, 0, 0x83, 43), RawS7Client.Item(2, 2, 1, 0x84, 80)));
                // Parameter echo: function 4 with 5 items.
                Assert.Equal(new byte[] { 4, 5 }, r.Skip(12).Take(2));
                // Each item is FF, transport size, bit length and value; a fill byte 0 follows
                // each odd-length value except the last item's, which is why the byte and bit
                // items end in 0 and the DB word does not.
                Assert.Equal(new byte[] { 0xFF, 4, 0, 8, 0x11, 0, 0xFF, 4, 0, 8, 0x22, 0, 0xFF, 4, 0, 8, 0x33, 0,
                    0xFF, 3, 0, 1, 1, 0, 0xFF, 4, 0, 16, 0x12, 0x34 }, Data(r));
            }
            Pump(() => _server.Stats.AckCount == 3);   // the server counts on its own thread, just after the client sees the answer
            // Three requests: setup, write and read.
            Assert.Equal(3, _server.Stats.TotalRequests);
            Assert.Equal(3, _server.Stats.AckCount);
            Assert.True(_server.Stats.BytesIn > 0 && _server.Stats.BytesOut > 0);
        }

        [Fact]
        public void ItemOutsideMemoryAnswersAnItemErrorBesideTheItemsThatRead()
        {
            _memory.Write(PlcMemory.AreaDB, 1, 0, 8, new byte[] { 0x5A });
            using (var c = new RawS7Client(_server.Port))
            {
                c.Connect();
                // The first item points at byte 9000 of DB1 and is expected to lie outside it, the
                // second at byte 0, which was set to 0x5A above.
                byte[] r = c.Pdu(RawS7Client.Read(RawS7Client.Item(2, 1, 1, 0x84, 9000 * 8), RawS7Client.Item(2, 1, 1, 0x84, 0)));
                // The failed item is only its 4-byte header, return code 5 with zero size and
                // length, with no value or fill byte; the item after it still reads.
                Assert.Equal(new byte[] { 5, 0, 0, 0, 0xFF, 4, 0, 8, 0x5A }, Data(r));
            }
        }

        [Fact]
        public void SzlReadGivesModuleAndComponentIdentification()
        {
            _server.CpuType = SimCpuType.S7300;
            using (var c = new RawS7Client(_server.Port))
            {
                c.Connect();
                foreach (int id in new[] { 0x0011, 0x001C })
                {
                    // Userdata PDU (ROSCTR 7), reference 9, 8 parameter and 8 data bytes: the
                    // list-read parameter, then data FF 09 with length 4, the list id and index 0.
                    byte[] r = c.Pdu(new byte[] { 0x32, 7, 0, 0, 0, 9, 0, 8, 0, 8, 0, 1, 0x12, 4, 0x11, 0x44, 1, 0, 0xFF, 9, 0, 4, 0, (byte)id, 0, 0 });
                    // The userdata answer header is 10 bytes, so the 12 bytes after it are the
                    // answer parameter, whose last two bytes are the error code, 0 here.
                    Assert.Equal(new byte[] { 0, 1, 0x12, 8, 0x12, 0x84, 1, 0, 0, 0, 0, 0 }, r.Skip(10).Take(12));
                    // 26 = 10 header + 12 parameter + 4 data header (return code, transport size,
                    // length), leaving the list: id, index, record length, record count, then
                    // records.
                    byte[] list = r.Skip(26).ToArray();
                    Assert.Equal(id, list[1]);
                    // The 8-byte list header is not counted; at least 32 or 24 bytes of records
                    // must follow.
                    Assert.True(list.Length - 8 >= (id == 0x11 ? 32 : 24));
                    // Bytes 10 to 29 come after the list header and the first record's 2-byte
                    // index; Trim drops the padding.
                    Assert.Equal("S7-300", Encoding.ASCII.GetString(list, 10, 20).Trim());
                }
                byte[] bad = c.Pdu(new byte[] { 0x32, 7, 0, 0, 0, 9, 0, 8, 0, 8, 0, 1, 0x12, 4, 0x11, 0x44, 1, 0, 0xFF, 9, 0, 4, 0x01, 0x31, 0, 0 });
                // Bytes 20 and 21 are the answer parameter's error code, D4 01, and byte 22 is the
                // data return code 0x0A, for list id 0x0131.
                Assert.Equal(new byte[] { 0xD4, 1, 0x0A }, bad.Skip(20).Take(3));
            }
            // Only the two answered lists are counted.
            Assert.Equal(2, _server.Stats.SzlCount);
            // Setup and the two lists are acks; only the unknown list is a failed request.
            Pump(() => _server.Stats.AckCount + _server.Stats.FailedRequests == 4);
            Assert.Equal(1, _server.Stats.FailedRequests);
        }

        [Fact]
        public void PacketRecordsStatsAndClientInfoFollowTheTraffic()
        {
            // The event may fire on the server's thread, so every access to the list takes the
            // lock.
            var records = new List<S7PacketRecord>();
            _server.PacketRecorded += rec => { lock (records) records.Add(rec); };
            using (var c = new RawS7Client(_server.Port))
            {
                c.Connect();
                c.Pdu(RawS7Client.Read(RawS7Client.Item(2, 4, 1, 0x84, 16)));
                // Read while the connection is still open; Single fails unless exactly this one
                // client is listed.
                S7ClientInfo info = _server.GetClients().Single();
                // Matches the destination TSAP 01 02 sent in Connect: rack 0, slot 2.
                Assert.Equal("PG，本端 机架 0/槽 2", info.Tsap);
                // The size the server answered in setup, not the 2000 asked.
                Assert.Equal(960, info.PduLength);
                Assert.Equal(2, info.RequestCount);
                // The last operation is the read above: DB1 at byte address 2.0 (bit 16), 4 bytes.
                Assert.Equal("读 DB1 2.0 4", info.LastOpKind + " " + info.LastOpArea + " " + info.LastOpAddress + " " + info.LastOpLength);
                // A job with function 0x29 and no items, expected to draw an error response, the
                // sixth record and the one failed request.
                c.Pdu(RawS7Client.Job(new byte[] { 0x29, 0 }, new byte[0]));
            }
            Pump(() => { lock (records) return records.Count == 6; });
            lock (records)
            {
                Assert.Equal(new[] { "请求", "响应", "请求", "响应", "请求", "错误响应" }, records.Select(r => r.Direction));
                Assert.Equal(0x04, records[2].FunctionCode);
                Assert.Equal("读变量", records[2].Service);
                Assert.Contains("DB1 2.0 BYTE×4", records[2].DecodedS7Pdu);
                Assert.Equal(S7PduType.Job, records[2].PduType);
            }
            // The server sees the close only after the using block has disposed the client, so it
            // is waited for.
            Pump(() => _server.Stats.ClosedConnections == 1);
            Assert.Equal(0, _server.ClientCount);
            Assert.Equal(1, _server.Stats.ClosedConnections);
            Assert.Equal(1, _server.Stats.ReadRequests);
            Assert.Equal(1, _server.Stats.FailedRequests);
        }
    }

    public class MainWindowServerTests
    {
        /// <summary>
        /// Reads a non-public instance field by name; for a wrong name GetField returns null and
        /// the call throws NullReferenceException.
        /// </summary>
        internal static T Get<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>Runs the message loop (and so the UI timers) until done or 5 s.</summary>
        internal static void Pump(Func<bool> done)
        {
            // At most 250 rounds of 20 ms, about 5 s; it returns without failing when done never
            // holds, leaving the next asserts to report it.
            for (int i = 0; i < 250 && !done(); i++) { Application.DoEvents(); Thread.Sleep(20); }
        }

        /// <summary>Calls a non-public instance method, such as a control's OnTick or an event handler.</summary>
        internal static object Call(object owner, string name, params object[] args)
        {
            // GetMethod throws AmbiguousMatchException when name is overloaded.
            return owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }

        /// <summary>An absolute address as a logic variable, BOOL unless typed.</summary>
        internal static LogicVar V(string addr, LogicVarType t = LogicVarType.Bool)
        {
            // Parse turns the address text into the variable's address; the text also serves as
            // its name.
            return new LogicVar { Name = addr, Address = S7Address.Parse(addr), Type = t };
        }

        /// <summary>Fills a file dialog's name box with path and accepts it.</summary>
        internal static Action<Form> ChooseFile(string path)
        {
            // Mono's file dialog falls back to the desktop folder when the folder it remembers is
            // gone, and stops with a message box when the desktop folder is missing too.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            return d =>
            {
                // The name box is the first ComboBox with DropDown style.
                d.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                ((IButtonControl)d.AcceptButton).PerformClick();
            };
        }

        /// <summary>Runs fill on the next modal dialog that opens, while show opens it.</summary>
        internal static void WithDialog(Action<Form> fill, Action show)
        {
            // A WinForms timer ticks through whatever message loop runs, including the modal loop
            // show enters, so fill can run while show is still blocked.
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal);
                if (f == null) return;
                // Disposing first stops further ticks, so fill runs once even if it opens more
                // forms.
                t.Dispose();
                fill(f);
            };
            // Started before show, because show returns only when the dialog closes.
            t.Start();
            show();
        }

        /// <summary>Shows the main window and starts its server through the menu on a free port.</summary>
        internal static S7DeviceServer ShowOnFreePort(FrmMain f)
        {
            // Binding port 0 on loopback and stopping again yields a port that was free a moment
            // ago.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            f.Show();
            var server = Get<S7DeviceServer>(f, "_server");
            // The run item toggles: a click stops a running server and starts a stopped one on the
            // port box's value.
            var run = Get<ToolStripMenuItem>(f, "_mnuRun");
            // AutoStart may have bound the default port 102: stop, then start on the free port.
            if (server.IsRunning) run.PerformClick();
            Get<ToolStripTextBox>(f, "_txtPort").Text = port.ToString();
            run.PerformClick();
            // Confirms the second click started the server on the chosen port.
            Assert.Equal(port, server.Port);
            return server;
        }

        [Fact]
        public void MainWindowServesItsMemoryOnThePortAndShowsLogAndStats()
        {
            using (var f = new FrmMain())
            {
                var server = ShowOnFreePort(f);
                int port = server.Port;
                using (var c = new RawS7Client(port))
                {
                    c.Connect();
                    // Write job: one byte at DB1 byte 0, data 0, 4, 8 bits, 0x7E.
                    c.Pdu(RawS7Client.Job(new byte[] { 5, 1 }.Concat(RawS7Client.Item(2, 1, 1, 0x84, 0)).ToArray(), new byte[] { 0, 4, 0, 8, 0x7E }));
                }
                // The window's own memory holds the byte written over TCP.
                Assert.Equal(0x7E, Get<PlcMemory>(f, "_memory").GetDb(1)[0]);
                var stats = Get<ToolStripStatusLabel>(f, "_lblStats");
                // The status label is refreshed by a UI timer, so the message loop is pumped until
                // it shows the write count.
                Pump(() => stats.Text.Contains("写 1"));
                Assert.Contains("写 1", stats.Text);
                // The log must hold the listening line with the chosen port.
                Assert.Contains(Get<ListBox>(f, "_log").Items.Cast<string>(), line => line.Contains("开始监听 TCP " + port));
                f.Close();
                // Closing the window stops its server.
                Assert.False(server.IsRunning);
            }
        }
    }
}
