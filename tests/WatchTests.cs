/*
 * Tests WatchControl, the watch table over a PlcMemory, and the dialogs it opens, on a control
 * hosted in a shown form so its grid has rows to read. Status messages and ItemsChanged events are
 * recorded into fields that the tests assert on. The statically imported helpers Get, Pump,
 * WithDialog, Call and ChooseFile from MainWindowServerTests reach private members by name and
 * drive modal dialogs. One test runs the full main window and checks that values written straight
 * into its memory appear in its own watch grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static zenrelin.S7Simulator.Tests.MainWindowServerTests;

namespace zenrelin.S7Simulator.Tests
{
    public class WatchTests : IDisposable
    {
        private readonly Form _form = new Form();
        private readonly WatchControl _watch = new WatchControl { Dock = DockStyle.Fill };
        private readonly PlcMemory _memory = new PlcMemory();
        private readonly List<string> _status = new List<string>();
        /// <summary>
        /// Counts every ItemsChanged raised since construction.
        /// </summary>
        private int _changed;

        public WatchTests()
        {
            _watch.Init(_memory, () => true);
            _watch.Status += _status.Add;
            _watch.ItemsChanged += () => _changed++;
            _form.Controls.Add(_watch);
            // Showing the form makes the grid build its rows, so the tests can read cells.
            _form.Show();
        }

        public void Dispose() { _form.Dispose(); }


        private static WatchItem Item(string address, S7DataType type)
        {
            // Name and address are the same, so a test can find an item by either column.
            return new WatchItem { Name = address, Address = address, DataType = type };
        }

        /// <summary>
        /// The private grid, fetched by member name through the imported helper.
        /// </summary>
        private DataGridView Grid { get { return Get<DataGridView>(_watch, "_grid"); } }

        private void Select(int row)
        {
            // Making a row current is how the edit, move and write buttons pick their item.
            Grid.CurrentCell = Grid.Rows[row].Cells[0];
        }

        [Fact]
        public void TheMainWindowShowsWhatAClientWrites()
        {
            using (var f = new FrmMain())
            {
                f.Show();
                var memory = Get<PlcMemory>(f, "_memory");
                // 0x04D2 read big-endian is 1234.
                memory.WriteBytes(PlcMemory.AreaDB, 1, 2, new byte[] { 0x04, 0xD2 });
                // An S7 string: header bytes 16 (maximum length) and 2 (current length), then the
                // characters "AB".
                memory.WriteBytes(PlcMemory.AreaDB, 1, 16, new byte[] { 16, 2, (byte)'A', (byte)'B' });
                // The bit offset is given in bits, so 200 * 8 is bit 0 of byte 200.
                memory.WriteBit(PlcMemory.AreaDB, 1, 200 * 8, true);
                DataGridView grid = Get<DataGridView>(Get<WatchControl>(f, "_watch"), "_grid");
                // Waits for the bit row, the last value written, to refresh before the other cells
                // are checked.
                Pump(() => (string)grid.Rows[7].Cells[5].Value == "1");
                Assert.Equal("1234", grid.Rows[1].Cells[5].Value);
                Assert.Equal("AB", grid.Rows[4].Cells[5].Value);
                Assert.Equal("1", grid.Rows[7].Cells[5].Value);
                f.Close();
            }
        }

        [Fact]
        public void OnlyAValueThatChangedIsHighlighted()
        {
            _watch.SetItems(new List<WatchItem> { Item("DB1.DBW0", S7DataType.Int), Item("DB1.DBD4", S7DataType.Real), Item("DB1.DBX0.9", S7DataType.Bool) });
            _watch.RefreshValues();
            // 0x40200000 is the big-endian IEEE single 2.5.
            _memory.WriteBytes(PlcMemory.AreaDB, 1, 4, new byte[] { 0x40, 0x20, 0, 0 });
            _watch.RefreshValues();
            Assert.Equal("2.5", Grid.Rows[1].Cells[5].Value);
            // The first refresh set the baseline, so only the REAL that changed since then is
            // highlighted.
            Assert.Equal(Ui.Changed, Grid.Rows[1].Cells[5].Style.BackColor);
            Assert.Equal(Color.Empty, Grid.Rows[0].Cells[5].Style.BackColor);
            // Bit 9 is outside a byte, so the Bool row shows an error text instead of a value.
            Assert.Equal("<地址越界>", Grid.Rows[2].Cells[5].Value);
            _watch.RefreshValues();
            // A refresh with no change clears the highlight.
            Assert.Equal(Color.Empty, Grid.Rows[1].Cells[5].Style.BackColor);
        }

        [Fact]
        public void SortedRowsShowAndEditTheirOwnItems()
        {
            _watch.SetItems(new List<WatchItem> { Item("DB1.DBW2", S7DataType.Int), Item("DB1.DBW0", S7DataType.Int) });
            // DBW0 holds 1 and DBW2 holds 2.
            _memory.WriteBytes(PlcMemory.AreaDB, 1, 0, new byte[] { 0, 1, 0, 2 });
            Grid.Sort(Grid.Columns[1], System.ComponentModel.ListSortDirection.Ascending);
            _watch.RefreshValues();
            // After sorting, the value in row 0 belongs to the item shown in that row, not to list
            // item 0.
            Assert.Equal(new[] { "DB1.DBW0", "1" }, new[] { Grid.Rows[0].Cells[2].Value, Grid.Rows[0].Cells[5].Value });
            Select(0);
            WithDialog(f =>
            {
                Get<TextBox>(f, "_txtAddress").Text = "DB1.DBW4";
                ((IButtonControl)f.AcceptButton).PerformClick();
            }, Get<Button>(_watch, "_btnEdit").PerformClick);
            // The edit replaced the second item in the list, the one the sorted row 0 showed, and
            // left the list order unchanged.
            Assert.Equal(new[] { "DB1.DBW2", "DB1.DBW4" }, _watch.GetItems().Select(w => w.Address));
        }

        [Fact]
        public void TheWriteBoxWritesTheSelectedItem()
        {
            _watch.SetItems(new List<WatchItem> { Item("DB1.DBW0", S7DataType.Int), Item("DB1.DBD4", S7DataType.Real) });
            Select(1);
            Get<TextBox>(_watch, "_txtWriteValue").Text = "2.5";
            Get<Button>(_watch, "_btnWriteValue").PerformClick();
            // 2.5 written as REAL lands big-endian at DBD4.
            Assert.Equal(new byte[] { 0x40, 0x20, 0, 0 }, _memory.ReadBytes(PlcMemory.AreaDB, 1, 4, 4));

            Get<TextBox>(_watch, "_txtWriteValue").Text = "abc";
            Get<Button>(_watch, "_btnWriteValue").PerformClick();
            Assert.StartsWith("写入失败", _status.Last());
            // Text that does not parse reports a failure status and leaves the memory as it was.
            Assert.Equal(new byte[] { 0x40, 0x20, 0, 0 }, _memory.ReadBytes(PlcMemory.AreaDB, 1, 4, 4));
        }

        [Fact]
        public void DoubleClickingAValueWritesWhatTheInputBoxHolds()
        {
            _watch.SetItems(new List<WatchItem> { Item("M10.1", S7DataType.Bool) });
            WithDialog(f =>
            {
                f.Controls.OfType<TextBox>().Single().Text = "1";
                ((IButtonControl)f.AcceptButton).PerformClick();
            }, () => Call(Grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(5, 0)));
            // M10.1 is bit 10 * 8 + 1 = 81 of area M, which has no block number, hence 0.
            Assert.True(_memory.ReadBit(PlcMemory.AreaM, 0, 81));
        }

        [Fact]
        public void CsvExportIsReadBackByImport()
        {
            string path = Path.Combine(Path.GetTempPath(), "s7sim-watch-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                WatchItem text = Item("DB1.DBB16", S7DataType.String);
                // A comma and quotes in the name check that export quotes the field and import
                // reads it back whole.
                text.Name = "件号,\"A\"";
                text.StringLength = 20;
                _watch.SetItems(new List<WatchItem> { Item("DB1.DBW0", S7DataType.Int), text });
                WithDialog(ChooseFile(path), Get<Button>(_watch, "_btnExportCsv").PerformClick);
                // An extra row with bit 9 must fail on import while the other rows still load.
                File.AppendAllText(path, "3,坏,DB1.DBX0.9,BOOL,16,0\r\n");

                // Clears the table so the item count after import comes only from the file.
                _watch.SetItems(null);
                WithDialog(ChooseFile(path), Get<Button>(_watch, "_btnImportCsv").PerformClick);
                List<WatchItem> items = _watch.GetItems();
                Assert.Equal(2, items.Count);
                Assert.Equal(S7DataType.Int, items[0].DataType);
                Assert.Equal("件号,\"A\"", items[1].Name);
                Assert.Equal("DB1.DBB16", items[1].Address);
                Assert.Equal(S7DataType.String, items[1].DataType);
                Assert.Equal(20, items[1].StringLength);
                // The status counts two good rows and one failed row.
                Assert.Equal("导入完成：成功 2 行，失败 1 行", _status.Last());
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void AddAndMoveChangeTheTable()
        {
            _watch.SetItems(new List<WatchItem> { Item("DB1.DBW0", S7DataType.Int) });
            WithDialog(f =>
            {
                Get<TextBox>(f, "_txtAddress").Text = "DB2.DBD8";
                Get<ComboBox>(f, "_cboType").SelectedItem = "REAL";
                ((IButtonControl)f.AcceptButton).PerformClick();
            }, Get<Button>(_watch, "_btnAdd").PerformClick);
            Get<Button>(_watch, "_btnUp").PerformClick();
            List<WatchItem> items = _watch.GetItems();
            Assert.Equal(new[] { "DB2.DBD8", "DB1.DBW0" }, items.Select(w => w.Address));
            Assert.Equal(S7DataType.Real, items[0].DataType);
            // This count covers everything since construction, including SetItems, the add and the
            // move.
            Assert.Equal(2, _changed);
        }

        [Fact]
        public void TheDialogRejectsABadAddressAndKeepsAnEditedItemsType()
        {
            using (WatchItemDialog d = WatchItemDialog.Create(Item("DB1.DBW0", S7DataType.Int)))
            {
                d.Show();
                Button ok = Get<Button>(d, "_btnOk");
                Get<TextBox>(d, "_txtAddress").Text = "DB1.DBX0.9";
                // Bit 9 is not a valid bit address.
                Assert.False(ok.Enabled);
                Get<TextBox>(d, "_txtAddress").Text = "M99999999999";
                // The offset is too large to be accepted.
                Assert.False(ok.Enabled);
                Get<TextBox>(d, "_txtAddress").Text = "m10.1";
                Assert.True(ok.Enabled);
                // Lowercase input is accepted, and the check label shows the address in uppercase.
                Assert.Equal("S7-1500 绝对地址: M10.1", Get<Label>(d, "_lblCheck").Text);
                ok.PerformClick();
                // Editing the address to a bit address keeps the item's existing type.
                Assert.Equal(S7DataType.Int, d.Item.DataType);
            }
        }

        [Fact]
        public void AddVariableRejectsABadAddress()
        {
            string message;
            Assert.False(_watch.AddVariable(Item("X1", S7DataType.Int), out message));
            // A failed add returns false and a message starting with the failure prefix, and adds
            // nothing.
            Assert.StartsWith("添加失败", message);
            Assert.True(_watch.AddVariable(Item("Q0.1", S7DataType.Bool), out message));
            Assert.Single(_watch.GetItems());
        }
    }
}
