/*
 * Shows a list of watch items in a grid, reads each item's current value from PLC memory on
 * refresh, and writes typed values back to that memory. The list _items holds the data:
 * RebuildGrid redraws every row from it and stores each item in its row's Tag, so handlers that
 * act on the selected row get their item from the Tag and its list position from IndexOf. Adding,
 * editing, deleting, moving and CSV import each change the list, rebuild the grid and raise
 * ItemsChanged, while messages for the user go out through Status. Init must supply the memory
 * first, because refreshing and writing both return early while it is null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 监控表（Watch Table）控件 —— HMI 画面测试工具。
    /// 支持循环刷新显示 / 手动写入 / 字符串按定长编解码。
    /// </summary>
    internal sealed class WatchControl : UserControl
    {
        public event Action<string> Status;          // 状态栏提示
        /// <summary>
        /// Raised after the list's contents or order change, but not after a value refresh or a
        /// write to memory.
        /// </summary>
        public event Action ItemsChanged;            // 监控表内容变化

        /// <summary>
        /// Null until Init is called; RefreshValues and DoWrite do nothing while it is null.
        /// </summary>
        private PlcMemory _memory;
        private Func<bool> _useS7StringHeader;        // 字符串编码方式：S7文本头 / 纯定长
        /// <summary>
        /// Items in display order; after a rebuild, row i shows _items[i] and holds it in its Tag.
        /// </summary>
        private List<WatchItem> _items = new List<WatchItem>();

        private System.ComponentModel.IContainer components;
        private ContextMenuStrip _menu;
        private Panel _bar;
        private Button _btnAdd;
        private Button _btnEdit;
        private Button _btnDelete;
        private Button _btnUp;
        private Button _btnDown;
        private Panel _sep1;
        private Button _btnRefresh;
        private Panel _sep2;
        private Button _btnImportCsv;
        private Button _btnExportCsv;
        private Label _lblHint;
        private DataGridView _grid;
        private DataGridViewTextBoxColumn _colNo;
        private DataGridViewTextBoxColumn _colName;
        private DataGridViewTextBoxColumn _colAddress;
        private DataGridViewTextBoxColumn _colType;
        private DataGridViewTextBoxColumn _colLength;
        private DataGridViewTextBoxColumn _colValue;
        private DataGridViewTextBoxColumn _colRemark;
        private DataGridViewTextBoxColumn _colEnc;
        private ToolStripMenuItem _miWrite;
        private ToolStripMenuItem _miCopy;
        private ToolStripSeparator _miSep;
        private ToolStripMenuItem _miDelete;
        private Panel _writeBar;
        private Label _lblWrite;
        private TextBox _txtWriteValue;
        private Button _btnWriteValue;

        public WatchControl()
        {
            // The controls must exist before BindEvents attaches handlers to them, and RebuildGrid
            // then shows the empty list.
            InitializeComponent();
            BindEvents();
            RebuildGrid();
        }

        public void Init(PlcMemory memory, Func<bool> useS7StringHeader)
        {
            _memory = memory;
            // A null callback falls back to one that always selects the S7 string header.
            _useS7StringHeader = useS7StringHeader ?? (() => true);
            RefreshValues();
        }

        /// <summary>导出当前监控项（供工程文件保存）。</summary>
        public List<WatchItem> GetItems()
        {
            // A new list with the same item references, so the caller can add or remove entries
            // without changing this table; the items themselves are shared.
            return new List<WatchItem>(_items);
        }

        public void SetItems(List<WatchItem> items)
        {
            // The given list is kept rather than copied, so changes made here also appear in the
            // caller's list.
            _items = items == null ? new List<WatchItem>() : items;
            RebuildGrid();
        }

        private void BindEvents()
        {
            _btnAdd.Click += (s, e) => AddItem();
            _btnEdit.Click += (s, e) => EditItem();
            _btnDelete.Click += (s, e) => DeleteItem();
            _btnUp.Click += (s, e) => MoveItem(-1);
            _btnDown.Click += (s, e) => MoveItem(1);
            _btnRefresh.Click += (s, e) => RefreshValues();
            _btnImportCsv.Click += (s, e) => ImportCsv();
            _btnExportCsv.Click += (s, e) => ExportCsv();
            _btnWriteValue.Click += (s, e) => WriteFromBox();

            _miWrite.Click += (s, e) => WriteSelected();
            _miCopy.Click += (s, e) => CopyAddress();
            _miDelete.Click += (s, e) => DeleteItem();
            _grid.ContextMenuStrip = _menu;
            _grid.CellDoubleClick += Grid_CellDoubleClick;
            _grid.CellFormatting += Grid_CellFormatting;
            _grid.SelectionChanged += (s, e) =>
            {
                var w = SelectedItem();
                // Copies the item's Value as of the last refresh.
                if (w != null) _txtWriteValue.Text = w.Value;
            };
        }

        // ========== 表格渲染 ==========

        private void RebuildGrid()
        {
            // Every row is dropped and added again from the list, so row order matches _items and
            // each value cell shows the item's Value as of its last refresh.
            _grid.Rows.Clear();
            foreach (WatchItem w in _items)
            {
                int r = _grid.Rows.Add();
                FillRow(r, w);
            }
            for (int i = 0; i < _items.Count; i++)
                _grid.Rows[i].Cells[0].Value = i + 1;
            // The hint shows the item count, for example 共 3 项 for three items.
            _lblHint.Text = string.Format(
                "共 {0} 项 —— 双击键值或按 写入 按钮下发", _items.Count);
        }

        /// <summary>
        /// Writes one item into the given row. The encoding column is filled only for String items,
        /// and Grid_CellFormatting colours it. SelectedItem, RefreshValues and the double-click
        /// handler all read the Tag link set here.
        /// </summary>
        private void FillRow(int index, WatchItem w)
        {
            DataGridViewRow row = _grid.Rows[index];
            row.Cells[0].Value = index + 1;
            row.Cells[1].Value = w.Name;
            row.Cells[2].Value = w.Address;
            row.Cells[3].Value = S7DataTypes.Name(w.DataType);
            row.Cells[4].Value = w.StringLength;
            row.Cells[5].Value = w.Value;
            row.Cells[6].Value = w.Remark;
            row.Cells[7].Value = w.DataType == S7DataType.String ? w.GetEncodingLabel() : "";
            row.Tag = w;
        }

        /// <summary>循环刷新：按每项的地址与类型读取并显示当前值，只刷新显示，不修改监控项。</summary>
        public void RefreshValues()
        {
            if (_memory == null) return;

            // Read once, so every row in this pass uses the same string format.
            bool s7header = _useS7StringHeader();
            // Only the rows present in both the grid and the list are read; each row shows the
            // item in its Tag, as a click on a column header may have sorted the rows.
            int n = Math.Min(_grid.Rows.Count, _items.Count);
            for (int i = 0; i < n; i++)
            {
                DataGridViewRow row = _grid.Rows[i];
                WatchItem w = (WatchItem)row.Tag;
                try
                {
                    // The value from the previous refresh, kept to detect a change.
                    string before = w.Value;
                    // Refresh reports a bad address or a failed read by returning false.
                    if (!w.Refresh(_memory, s7header)) throw new InvalidDataException(w.Error);
                    row.Cells[5].Value = w.Value;
                    // A value that changed since the last refresh is highlighted.
                    row.Cells[5].Style.BackColor = w.Value != before ? Ui.Changed : Color.Empty;
                    row.Cells[6].Value = w.Remark;
                    row.DefaultCellStyle.ForeColor = Color.Black;
                }
                catch
                {
                    // Any failure shows this marker and turns the whole row red; the next
                    // successful refresh sets the foreground back to black.
                    row.Cells[5].Value = "<地址越界>";
                    row.DefaultCellStyle.ForeColor = Color.Red;
                }
            }
        }

        /// <summary>清除所有行的高亮，恢复默认前景色。</summary>
        public void ClearHighlights()
        {
            // Only each row's foreground colour is reset; the back colour of changed value cells
            // keeps whatever the last refresh set.
            foreach (DataGridViewRow row in _grid.Rows)
                row.DefaultCellStyle.ForeColor = Color.Black;
        }

        // ========== 增删改查 / 写入 ==========

        private WatchItem SelectedItem()
        {
            // With MultiSelect off, the current row's item is the selected item; this is null when
            // the grid has no current row.
            DataGridViewRow r = _grid.CurrentRow;
            return r == null ? null : (WatchItem)r.Tag;
        }

        /// <summary>以编程方式追加一条监控项（供范围下发功能调用）。
        /// 成功返回 true，失败返回 false；结果说明通过 message 返回。</summary>
        public bool AddVariable(WatchItem item, out string message)
        {
            try
            {
                // The address is parsed before Add, so an invalid item throws, is never added, and
                // its exception text goes into the message.
                S7Address.Parse(item.Address);
                _items.Add(item);
                RebuildGrid();
                // Makes the new last row selected and current, which scrolls it into view and,
                // through SelectionChanged, copies its value into the write box.
                int last = _grid.Rows.Count - 1;
                if (last >= 0)
                {
                    _grid.ClearSelection();
                    _grid.Rows[last].Selected = true;
                    _grid.CurrentCell = _grid.Rows[last].Cells[0];
                }
                // The count after the add is the new item's 1-based position: adding to a list of
                // 4 reports position 5.
                int newIndex = _items.Count;
                string text = string.Format("已添加监控项第 {0} 位：{1} {2}",
                    newIndex, item.Name ?? "", item.Address ?? "");
                message = text;
                RaiseStatus(text);
                RaiseItemsChanged();
                return true;
            }
            catch (Exception ex)
            {
                message = "添加失败：" + ex.Message;
                RaiseStatus(message);
                return false;
            }
        }

        /// <summary>
        /// Follows the same steps as AddVariable, but the item comes from the dialog.
        /// </summary>
        private void AddItem()
        {
            using (var f = WatchItemDialog.Create(null))
            {
                // A cancelled dialog leaves the list unchanged.
                if (f.ShowDialog() != DialogResult.OK) return;
                try
                {
                    WatchItem w = f.Item;
                    _items.Add(w);
                    RebuildGrid();
                    int last = _grid.Rows.Count - 1;
                    if (last >= 0)
                    {
                        _grid.ClearSelection();   // 清旧选中，否则之前选中的行仍蓝底
                        _grid.Rows[last].Selected = true;
                        _grid.CurrentCell = _grid.Rows[last].Cells[0];   // 滚动入视野并高亮新行
                    }
                    RaiseStatus(string.Format("已添加监控项第 {0} 位：{1} {2}",
                        _items.Count, w.Name ?? "", w.Address ?? ""));
                    RaiseItemsChanged();
                }
                catch (Exception ex) { RaiseStatus("添加失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// Replaces the selected item with the dialog's new item at the same list position, so its
        /// order and row number stay the same.
        /// </summary>
        private void EditItem()
        {
            WatchItem old = SelectedItem();
            if (old == null) return;
            using (var f = WatchItemDialog.Create(old))
            {
                if (f.ShowDialog() != DialogResult.OK) return;
                try
                {
                    WatchItem nw = f.Item;
                    // The item's own place in the list: a sorted grid's row index is not it.
                    int idx = _items.IndexOf(old);
                    _items[idx] = nw;
                    RebuildGrid();
                    RaiseStatus("已修改监控项");
                    RaiseItemsChanged();
                }
                catch (Exception ex) { RaiseStatus("修改失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// Asks for confirmation first; only a Yes answer removes the item from the list.
        /// </summary>
        private void DeleteItem()
        {
            WatchItem w = SelectedItem();
            if (w == null) return;
            if (MessageBox.Show("确定删除当前监控项吗？", "确认删除",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            _items.Remove(w);
            RebuildGrid();
            RaiseStatus("已删除监控项");
            RaiseItemsChanged();
        }

        /// <summary>
        /// Moves the selected item one place up (delta -1) or down (delta 1) in the list. For
        /// example, an item at index 2 with delta -1 goes to index 1. At the first or last position
        /// the target is out of range, so nothing changes.
        /// </summary>
        private void MoveItem(int delta)
        {
            WatchItem w = SelectedItem();
            if (w == null) return;
            int idx = _items.IndexOf(w);
            int to = idx + delta;
            if (to < 0 || to >= _items.Count) return;
            _items.RemoveAt(idx);
            _items.Insert(to, w);
            RebuildGrid();
            // After the rebuild the moved item sits in row to, and that row becomes current so the
            // selection follows the item.
            _grid.ClearSelection();
            DataGridViewRow nr = _grid.Rows[to];
            _grid.CurrentCell = nr.Cells[0];
            RaiseItemsChanged();
        }

        private void CopyAddress()
        {
            WatchItem w = SelectedItem();
            if (w == null) return;
            // Clipboard access can throw while another process holds it; then nothing is copied.
            try { Clipboard.SetText(w.Address ?? ""); }
            catch (Exception ex) { RaiseStatus("复制失败：" + ex.Message); return; }
            RaiseStatus("已复制地址到剪贴板：" + (w.Address ?? ""));
        }

        /// <summary>从所选行写入"写入"框中的值。</summary>
        private void WriteSelected()
        {
            // The context-menu write uses the write box text, taking the same path as the write
            // button.
            WatchItem w = SelectedItem();
            if (w == null) return;
            DoWrite(w, _txtWriteValue.Text, _grid.CurrentRow.Index);
        }

        /// <summary>
        /// Encodes the text according to the item's type, string length, header mode and encoding,
        /// and writes it at the item's address. On success only the grid cell is updated; the
        /// item's Value stays unchanged until the next refresh reads memory again.
        /// </summary>
        private void DoWrite(WatchItem w, string text, int rowIndex)
        {
            if (_memory == null) return;
            try
            {
                bool s7header = _useS7StringHeader();
                // The address and the text are parsed before anything is written, so text that
                // fails to parse leaves memory unchanged.
                S7ValueCodec.Write(_memory, S7Address.Parse(w.Address), w.DataType, w.StringLength,
                    s7header, text, w.GetEncoding());
                // The cell is updated only when the index lies inside the grid.
                if (rowIndex >= 0 && rowIndex < _grid.Rows.Count)
                    _grid.Rows[rowIndex].Cells[5].Value = text;
                RaiseStatus(string.Format("写入 {0} @{1} = {2}", w.Address, S7DataTypes.Name(w.DataType), text));
            }
            catch (Exception ex)
            {
                RaiseStatus("写入失败：" + ex.Message);
            }
        }

        /// <summary>写入按钮：把"写入"框中的值下发到当前选中行。</summary>
        private void WriteFromBox()
        {
            WatchItem w = SelectedItem();
            if (w == null) return;
            DoWrite(w, _txtWriteValue.Text, _grid.CurrentRow.Index);
        }

        // ========== 双击修改键值 ==========

        private void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A double-click on a header has row index -1 and is ignored.
            if (e.RowIndex < 0) return;
            WatchItem w = (WatchItem)_grid.Rows[e.RowIndex].Tag;
            if (w == null) return;
            // Only the value column opens the write prompt; a double-click on any other column
            // opens the edit dialog for the current row.
            if (e.ColumnIndex != 5)
            {
                EditItem();
                return;
            }
            // The prompt is prefilled with the text shown in the value cell.
            using (var f = new InputBox("监控·写入键值",
                string.Format("{0} @{1}\r\n输入要下发的值：", w.Address, S7DataTypes.Name(w.DataType)),
                _grid.Rows[e.RowIndex].Cells[5].Value == null
                    ? "" : _grid.Rows[e.RowIndex].Cells[5].Value.ToString()))
            {
                if (f.ShowDialog() == DialogResult.OK)
                    DoWrite(w, f.Value, e.RowIndex);
            }
        }

        // ========== 字符串色码列着色 ==========

        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Colours only the encoding column, by comparing its text with the labels PlcMemory
            // gives for four named encodings; any other label keeps the default style.
            if (e.ColumnIndex != 7) return;
            if (e.Value == null) return;
            string v = e.Value.ToString();
            if (v == PlcMemory.EncodingLabel("GBK"))
            { e.CellStyle.BackColor = Color.LightSalmon; e.CellStyle.ForeColor = Color.Black; }
            else if (v == PlcMemory.EncodingLabel("Big5"))
            { e.CellStyle.BackColor = Color.Khaki; e.CellStyle.ForeColor = Color.Black; }
            else if (v == PlcMemory.EncodingLabel("ISO-8859-1"))
            { e.CellStyle.BackColor = Color.LightSkyBlue; e.CellStyle.ForeColor = Color.Black; }
            else if (v == PlcMemory.EncodingLabel("UTF-16"))
            { e.CellStyle.BackColor = Color.MediumPurple; e.CellStyle.ForeColor = Color.White; }
        }

        // ========== CSV 导入 / 导出 ==========

        private void ExportCsv()
        {
            using (var sfd = new SaveFileDialog { Filter = "CSV 文件|*.csv", FileName = "监控表.csv" })
            {
                if (sfd.ShowDialog() != DialogResult.OK) return;
                try
                {
                    // File.ReadAllLines in ImportCsv reads the file back with the same UTF-8
                    // encoding.
                    using (var sw = new StreamWriter(sfd.FileName, false, System.Text.Encoding.UTF8))
                    {
                        // Remark and encoding are not exported, so a round trip through CSV resets
                        // the remark to empty and the encoding to the default. The value column
                        // holds the item's Value as of the last refresh.
                        sw.WriteLine("序号,变量名称,内存地址,数据类型,数据长度,键值");
                        for (int i = 0; i < _items.Count; i++)
                        {
                            WatchItem w = _items[i];
                            // Text fields go through Csv, so commas and quotes survive the round
                            // trip; the first column is the list position, which ImportCsv
                            // ignores.
                            sw.WriteLine(string.Format("{0},{1},{2},{3},{4},{5}",
                                (i + 1),
                                Csv(w.Name), Csv(w.Address), Csv(S7DataTypes.Name(w.DataType)),
                                w.StringLength, Csv(w.Value)));
                        }
                    }
                    RaiseStatus("监控表已导出：" + sfd.FileName);
                }
                catch (Exception ex) { RaiseStatus("导出失败：" + ex.Message); }
            }
        }

        private void ImportCsv()
        {
            using (var ofd = new OpenFileDialog { Filter = "CSV 文件|*.csv" })
            {
                if (ofd.ShowDialog() != DialogResult.OK) return;
                try
                {
                    var lines = File.ReadAllLines(ofd.FileName, System.Text.Encoding.UTF8);
                    var list = new List<WatchItem>();
                    int ok = 0, bad = 0;
                    // A first line containing the name header is skipped, so files written by
                    // ExportCsv import directly; a file without a header is read from its first
                    // line.
                    int first = (lines.Length > 0 && lines[0].Contains("变量名称")) ? 1 : 0;
                    for (int i = first; i < lines.Length; i++)
                    {
                        string line = lines[i].Trim();
                        if (line.Length == 0) continue;
                        string[] f = SplitCsv(line);
                        // Lines with fewer than six fields count as failed. A seventh field
                        // (remark) and an eighth (encoding) are optional, and the encoding
                        // defaults to utf-8 when the eighth is absent or blank.
                        if (f.Length < 6) { bad++; continue; }
                        try
                        {
                            // The type text is matched against the enum names, ignoring case. A
                            // failure to parse the type, length or address counts the line as
                            // failed without stopping the import.
                            S7DataType type = (S7DataType)Enum.Parse(typeof(S7DataType), f[3], true);
                            int length = int.Parse(f[4]);
                            var w = new WatchItem
                            {
                                Name = f[1],
                                Address = f[2],
                                DataType = type,
                                StringLength = length,
                                Value = f[5],
                                Remark = f.Length >= 7 ? f[6] : "",
                                StringEncodingName = (f.Length >= 8 && !string.IsNullOrWhiteSpace(f[7]))
                                           ? f[7] : "utf-8"
                            };
                            S7Address.Parse(w.Address);
                            list.Add(w);
                            ok++;
                        }
                        catch { bad++; }
                    }
                    // The imported list replaces the whole table, even when every line failed and
                    // the list is empty.
                    _items = list;
                    RebuildGrid();
                    RaiseStatus(string.Format("导入完成：成功 {0} 行，失败 {1} 行", ok, bad));
                    RaiseItemsChanged();
                }
                catch (Exception ex) { RaiseStatus("导入失败：" + ex.Message); }
            }
        }

        // ========== 小工具 ==========

        internal static string Csv(string s)
        {
            // Quotes a field only if it contains a comma or a quote, and doubles any quotes inside
            // it: a"b,c becomes "a""b,c". Null and empty both give an empty field.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Contains(",") || s.Contains("\"")
                ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        /// <summary>
        /// Splits one line on commas outside quotes. Inside quotes, a doubled quote yields one
        /// quote and a single quote ends the quoted part. For example, 1,"x,y",z gives the fields
        /// 1, x,y and z.
        /// </summary>
        private static string[] SplitCsv(string line)
        {
            var list = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (q)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                { cur.Append('"'); i++; }
                    else if (c == '"') q = false;
                    else cur.Append(c);
                }
                else
                {
                    if (c == ',') { list.Add(cur.ToString()); cur.Clear(); }
                    else if (c == '"') q = true;
                    else cur.Append(c);
                }
            }
            // The last field has no comma after it, so it is added here. A trailing comma
            // therefore gives a final empty field, and an empty line gives one empty field.
            list.Add(cur.ToString());
            return list.ToArray();
        }

        /// <summary>
        /// Each event is invoked only when a handler is attached.
        /// </summary>
        private void RaiseStatus(string text) { if (Status != null) Status(text); }
        private void RaiseChanged(string text) { RaiseItemsChanged(); }
        private void RaiseItemsChanged() { if (ItemsChanged != null) ItemsChanged(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) components.Dispose();
                // Disposes the designer container and the context menu before the base control.
                if (_menu != null) _menu.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 设计器代码

        /// <summary>
        /// Builds the layout: the write bar is docked at the bottom, the toolbar at the top and the
        /// grid fills the rest. The grid is read-only with full-row single selection, so values
        /// change only through dialogs and writes. Its eight columns are in the order that the cell
        /// indexes 0 to 7 used elsewhere in this class refer to.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._menu = new ContextMenuStrip(this.components);
            this._bar = new Panel();
            this._btnAdd = new Button();
            this._btnEdit = new Button();
            this._btnDelete = new Button();
            this._btnUp = new Button();
            this._btnDown = new Button();
            this._sep1 = new Panel();
            this._btnRefresh = new Button();
            this._sep2 = new Panel();
            this._btnImportCsv = new Button();
            this._btnExportCsv = new Button();
            this._lblHint = new Label();
            this._grid = new DataGridView();
            this._colNo = new DataGridViewTextBoxColumn();
            this._colName = new DataGridViewTextBoxColumn();
            this._colAddress = new DataGridViewTextBoxColumn();
            this._colType = new DataGridViewTextBoxColumn();
            this._colLength = new DataGridViewTextBoxColumn();
            this._colValue = new DataGridViewTextBoxColumn();
            this._colRemark = new DataGridViewTextBoxColumn();
            this._colEnc = new DataGridViewTextBoxColumn();
            this._miWrite = new ToolStripMenuItem();
            this._miCopy = new ToolStripMenuItem();
            this._miSep = new ToolStripSeparator();
            this._miDelete = new ToolStripMenuItem();
            this._writeBar = new Panel();
            this._lblWrite = new Label();
            this._txtWriteValue = new TextBox();
            this._btnWriteValue = new Button();

            this._menu.SuspendLayout();
            this._bar.SuspendLayout();
            this._writeBar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            this.SuspendLayout();

            // _menu
            this._menu.Items.AddRange(new ToolStripItem[] { this._miWrite, this._miCopy, this._miSep, this._miDelete });
            // _miWrite
            this._miWrite.Text = "写入键值…";
            // _miCopy
            this._miCopy.Text = "复制地址";
            // _miSep
            this._miSep.Name = "_miSep";
            // _miDelete
            this._miDelete.Text = "删除";

            // _bar
            this._bar.BackColor = Color.LightGray;
            this._bar.Controls.Add(this._lblHint);
            this._bar.Controls.Add(this._btnExportCsv);
            this._bar.Controls.Add(this._btnImportCsv);
            this._bar.Controls.Add(this._sep2);
            this._bar.Controls.Add(this._btnRefresh);
            this._bar.Controls.Add(this._sep1);
            this._bar.Controls.Add(this._btnDown);
            this._bar.Controls.Add(this._btnUp);
            this._bar.Controls.Add(this._btnDelete);
            this._bar.Controls.Add(this._btnEdit);
            this._bar.Controls.Add(this._btnAdd);
            this._bar.Dock = DockStyle.Top;
            this._bar.Height = 34;
            this._bar.Padding = new Padding(4);
            // Docked left in reverse order of addition: 添加 first, the hint fills the rest.
            foreach (Control c in this._bar.Controls) c.Dock = DockStyle.Left;
            // _btnAdd
            this._btnAdd.Text = "添加";
            // _btnEdit
            this._btnEdit.Text = "修改";
            // _btnDelete
            this._btnDelete.Text = "删除";
            // _btnUp
            this._btnUp.Text = "上移";
            // _btnDown
            this._btnDown.Text = "下移";
            // _sep1
            this._sep1.BackColor = Color.Gray;
            this._sep1.Width = 1;
            // _btnRefresh
            this._btnRefresh.Text = "刷新";
            // _sep2
            this._sep2.BackColor = Color.Gray;
            this._sep2.Width = 1;
            // _btnImportCsv
            this._btnImportCsv.Text = "导入CSV";
            // _btnExportCsv
            this._btnExportCsv.Text = "导出CSV";
            // _lblHint
            this._lblHint.AutoSize = true;
            this._lblHint.Left = 4;
            this._lblHint.Top = 8;
            this._lblHint.Dock = DockStyle.Fill;
            this._lblHint.TextAlign = ContentAlignment.MiddleLeft;
            this._lblHint.Text = "";
            this._lblHint.ForeColor = Color.DimGray;

            // _grid columns
            var _gridCols = new DataGridViewColumn[] { this._colNo, this._colName, this._colAddress, this._colType, this._colLength, this._colValue, this._colRemark, this._colEnc };
            // _colNo
            this._colNo.HeaderText = "序号";
            this._colNo.ReadOnly = true;
            this._colNo.Width = 50;
            // _colName
            this._colName.HeaderText = "变量名称";
            this._colName.Width = 120;
            // _colAddress
            this._colAddress.HeaderText = "内存地址";
            this._colAddress.Width = 130;
            // _colType
            this._colType.HeaderText = "数据类型";
            this._colType.Width = 100;
            // _colLength
            this._colLength.HeaderText = "长度";
            this._colLength.Width = 70;
            // _colValue
            this._colValue.HeaderText = "键值（双击修改）";
            this._colValue.Width = 180;
            // _colRemark
            this._colRemark.HeaderText = "备注";
            this._colRemark.Width = 160;
            // _colEnc
            this._colEnc.HeaderText = "编码方式";
            this._colEnc.ReadOnly = true;
            this._colEnc.Width = 110;

            this._grid.AllowUserToAddRows = false;
            this._grid.AllowUserToDeleteRows = false;
            this._grid.AllowUserToResizeRows = false;
            this._grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this._grid.BorderStyle = BorderStyle.FixedSingle;
            this._grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            this._grid.Columns.AddRange(_gridCols);
            this._grid.EditMode = DataGridViewEditMode.EditProgrammatically;
            this._grid.Dock = DockStyle.Fill;
            this._grid.GridColor = Color.Gainsboro;
            this._grid.MultiSelect = false;
            this._grid.ReadOnly = true;
            this._grid.RowHeadersVisible = false;
            this._grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this._grid.TabIndex = 0;

            // _writeBar
            this._writeBar.Height = 34;
            this._writeBar.Dock = DockStyle.Bottom;
            this._writeBar.BackColor = Color.LightGray;
            this._writeBar.Controls.Add(this._btnWriteValue);
            this._writeBar.Controls.Add(this._txtWriteValue);
            this._writeBar.Controls.Add(this._lblWrite);
            // _lblWrite
            this._lblWrite.AutoSize = true;
            this._lblWrite.Left = 6;
            this._lblWrite.Top = 8;
            this._lblWrite.Text = "写入";
            // _txtWriteValue
            this._txtWriteValue.Left = 46;
            this._txtWriteValue.Top = 4;
            this._txtWriteValue.Width = 300;
            // _btnWriteValue
            this._btnWriteValue.Left = 356;
            this._btnWriteValue.Top = 3;
            this._btnWriteValue.Width = 60;
            this._btnWriteValue.Height = 27;
            this._btnWriteValue.Text = "写入";

            // WatchControl
            this.BackColor = Color.WhiteSmoke;
            this.Controls.Add(this._grid);
            this.Controls.Add(this._bar);
            this.Controls.Add(this._writeBar);

            this._menu.ResumeLayout(false);
            this._bar.ResumeLayout(false);
            this._writeBar.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
