/*
 * Collects S7 packet records from any thread and, on a 300 ms UI timer, moves them into a bounded
 * in-memory list, an optional per-packet log file and a grid filtered by direction and search
 * text. Socket threads touch only the pending queue, under _sync. The record list, the grid and
 * the file are handled on the UI thread in Flush. Changing the filter, the search text, the pause
 * box or the limit rebuilds the grid from the list, so records hidden earlier come back. Export
 * writes the grid rows, using the same CSV line as the log file and the search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 报文日志界面
    /// </summary>
    internal sealed class PacketLogControl : UserControl
    {
        /// <summary>
        /// Guards only _pending, the one collection shared with other threads.
        /// </summary>
        private readonly object _sync;
        /// <summary>
        /// Records queued by Append and not yet taken by Flush; nothing bounds it between ticks.
        /// </summary>
        private readonly Queue<S7PacketRecord> _pending;
        /// <summary>
        /// Every kept record, oldest first, whatever the filter or pause state; each Flush cuts it
        /// to _maxLines, and Rebuild redraws from it.
        /// </summary>
        private readonly List<S7PacketRecord> _records;
        private Timer _timer;
        /// <summary>
        /// Follows _numMax.Value through its ValueChanged handler.
        /// </summary>
        private int _maxLines;
        /// <summary>
        /// Volatile so that Append on a socket thread sees the flag set by Dispose without taking
        /// the lock.
        /// </summary>
        private volatile bool _shuttingDown = false;

        private IContainer components;
        private Panel _bar;
        private Label _lblFilter;
        private ComboBox _cboFilter;
        private Label _lblSearch;
        private TextBox _txtSearch;
        private CheckBox _chkPause;
        private Button _btnClear;
        private Button _btnExport;
        private Label _lblKeep;
        private NumericUpDown _numMax;
        private Label _lblUnit;
        private DataGridView _grid;
        private DataGridViewTextBoxColumn _colIndex;
        private DataGridViewTextBoxColumn _colTime;
        private DataGridViewTextBoxColumn _colDirection;
        private DataGridViewTextBoxColumn _colClient;
        private DataGridViewTextBoxColumn _colType;
        private DataGridViewTextBoxColumn _colService;
        private DataGridViewTextBoxColumn _colLength;
        private DataGridViewTextBoxColumn _colDetail;
        private DataGridViewTextBoxColumn _colHex;

        /// <summary>
        /// Raised from Flush, Export and ClearAll, all of which run on the UI thread.
        /// </summary>
        public event Action<string> Status;

        /// <summary>逐包通信日志文件：每条报文追加一行；null 时不写。</summary>
        public string LogFile { get; set; }

        public PacketLogControl()
        {
            _sync = new object();
            _pending = new Queue<S7PacketRecord>();
            _records = new List<S7PacketRecord>();
            _maxLines = 3000;
            InitializeComponent();
            this.Dock = DockStyle.Fill;
            BindEvents();
            // The timer starts here, so queued records are drained even before Init is called.
            _timer.Start();
        }

        /// <summary>列表保留的最多条数（取 AppConfig.MaxLogLines）与逐包日志文件。</summary>
        public void Init(int maxLines, string logFile)
        {
            LogFile = logFile;
            // Clamped to 1..100000, so Init(0) gives 1; a changed value goes through ValueChanged
            // and updates _maxLines.
            _numMax.Value = Math.Max(_numMax.Minimum, Math.Min(_numMax.Maximum, maxLines));
        }

        private void BindEvents()
        {
            _timer.Tick += (s, e) => Flush();
            _cboFilter.SelectedIndexChanged += (s, e) => Rebuild();
            _txtSearch.TextChanged += (s, e) => Rebuild();
            // Pausing only freezes the grid; unpausing rebuilds it so that records which arrived
            // meanwhile appear.
            _chkPause.CheckedChanged += (s, e) => { if (!_chkPause.Checked) Rebuild(); };
            _btnClear.Click += (s, e) => ClearAll();
            _btnExport.Click += (s, e) => Export();
            // Flush also cuts the kept records down to the new limit.
            _numMax.ValueChanged += (s, e) => { _maxLines = (int)_numMax.Value; Flush(); Rebuild(); };
        }

        /// <summary>收到一条报文记录。可在任意线程（服务器的套接字线程）调用，记录先入队，由定时器移入列表。</summary>
        public void Append(S7PacketRecord rec)
        {
            // Nulls are dropped here, so the later steps can assume non-null records.
            if (_shuttingDown || rec == null) return;
            lock (_sync) _pending.Enqueue(rec);
        }

        /// <summary>
        /// Runs on the UI thread: the pending records go to the log file and into the list, which
        /// keeps the newest _maxLines. While paused the grid stays as it is.
        /// </summary>
        private void Flush()
        {
            S7PacketRecord[] batch;
            lock (_sync)
            {
                // A snapshot is taken and the queue cleared under the lock, so file I/O and grid
                // work don't block socket threads.
                batch = _pending.ToArray();
                _pending.Clear();
            }
            if (batch.Length > 0) WriteLogFile(batch);
            _records.AddRange(batch);
            // Example: 3000 kept, limit 3000, batch of 5 gives 3005, and the oldest 5 are removed.
            if (_records.Count > _maxLines) _records.RemoveRange(0, _records.Count - _maxLines);
            // While paused, records are still logged and kept; only the grid is left untouched.
            if (_chkPause.Checked || batch.Length == 0) return;
            foreach (S7PacketRecord r in batch)
                if (Match(r)) AddRow(r);
            while (_grid.Rows.Count > _maxLines) _grid.Rows.RemoveAt(0);
            ShowLast();
        }

        private void WriteLogFile(S7PacketRecord[] batch)
        {
            if (string.IsNullOrEmpty(LogFile)) return;
            var sb = new StringBuilder();
            foreach (S7PacketRecord r in batch) sb.AppendLine(Line(r));
            // A locked or unwritable file only costs these lines; the list still gets them.
            try { File.AppendAllText(LogFile, sb.ToString(), Encoding.UTF8); }
            catch (Exception ex) { RaiseStatus("报文日志文件写入失败：" + ex.Message); }
        }

        /// <summary>方向筛选（“全部”不筛选）与搜索文本（不区分大小写，查找整行）。</summary>
        private bool Match(S7PacketRecord r)
        {
            // Index 0 means no direction filter; other items are compared verbatim with the
            // record's Direction.
            if (_cboFilter.SelectedIndex > 0 && r.Direction != (string)_cboFilter.SelectedItem) return false;
            string key = _txtSearch.Text.Trim();
            // Searching the whole CSV line lets a key match any column, including the hex and the
            // full date, which the grid does not show.
            return key.Length == 0 || Line(r).IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void Rebuild()
        {
            _grid.Rows.Clear();
            foreach (S7PacketRecord r in _records)
                if (Match(r)) AddRow(r);
            ShowLast();
        }

        /// <summary>最新一行设为当前行，滚动到可见（Mono 不按 FirstDisplayedScrollingRowIndex 滚动）。</summary>
        private void ShowLast()
        {
            // Setting CurrentCell selects the row and scrolls it into view.
            if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[_grid.Rows.Count - 1].Cells[0];
        }

        private void AddRow(S7PacketRecord r)
        {
            // Values must follow the column order; Add returns the new row's index.
            int i = _grid.Rows.Add(r.Index, r.Time.ToString("HH:mm:ss.fff"), r.Direction, r.ClientAddress, r.PduType,
                r.Service, r.RawBytes == null ? 0 : r.RawBytes.Length, Detail(r), r.S7Hex);
            // The record is kept on the row so Export can rebuild its CSV line.
            _grid.Rows[i].Tag = r;
            if (r.IsError) _grid.Rows[i].DefaultCellStyle.ForeColor = Ui.Danger;
        }

        /// <summary>解析文本每部分一行，列表与文件里合为一行。</summary>
        private static string Detail(S7PacketRecord r)
        {
            // Example: "A\r\nB" becomes "A | B".
            return r.DecodedS7Pdu == null ? "" : r.DecodedS7Pdu.Replace("\r", "").Replace("\n", " | ");
        }

        /// <summary>一条记录的 CSV 行，列同表格：导出、日志文件与搜索共用。</summary>
        private static string Line(S7PacketRecord r)
        {
            // Text fields pass through WatchControl.Csv; the numbers and the time are written as
            // they are.
            return string.Join(",", new[] { r.Index.ToString(), r.Time.ToString("yyyy-MM-dd HH:mm:ss.fff"), WatchControl.Csv(r.Direction), WatchControl.Csv(r.ClientAddress),
                r.PduType.ToString(), WatchControl.Csv(r.Service), (r.RawBytes == null ? 0 : r.RawBytes.Length).ToString(), WatchControl.Csv(Detail(r)), WatchControl.Csv(r.S7Hex) });
        }

        private void ClearAll()
        {
            // Pending records are dropped as well, so they never reach the log file.
            lock (_sync) _pending.Clear();
            _records.Clear();
            _grid.Rows.Clear();
            RaiseStatus("报文日志已清空。");
        }

        /// <summary>导出表格中显示的（筛选后的）报文为 CSV。</summary>
        private void Export()
        {
            using (var sfd = new SaveFileDialog { Filter = "CSV 文件|*.csv", FileName = "报文日志.csv" })
            {
                if (sfd.ShowDialog() != DialogResult.OK) return;
                try
                {
                    using (var sw = new StreamWriter(sfd.FileName, false, Encoding.UTF8))
                    {
                        sw.WriteLine("序号,时间,方向,客户端,类型,服务,长度,解析,报文");
                        // Only the rows currently in the grid are written: the filtered view,
                        // which may be stale while paused.
                        foreach (DataGridViewRow row in _grid.Rows) sw.WriteLine(Line((S7PacketRecord)row.Tag));
                    }
                    RaiseStatus("报文日志已导出：" + sfd.FileName);
                }
                catch (Exception ex) { RaiseStatus("导出失败：" + ex.Message); }
            }
        }

        private void RaiseStatus(string text)
        {
            // With no subscriber the message is simply lost.
            if (Status != null) Status(text);
        }

        protected override void Dispose(bool disposing)
        {
            // Records that still arrive from socket threads are dropped from here on.
            _shuttingDown = true;
            if (disposing && (components != null))
            {
                // The timer belongs to components, so disposing them stops further Flush calls;
                // records still queued are not written.
                components.Dispose();                   // 释放组件（含定时器）
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The timer is created with the container so that it is disposed with the control; the
        /// bar's widgets sit at fixed pixel positions.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this._timer = new Timer(this.components);
            this._bar = new Panel();
            this._lblFilter = new Label();
            this._cboFilter = new ComboBox();
            this._lblSearch = new Label();
            this._txtSearch = new TextBox();
            this._chkPause = new CheckBox();
            this._btnClear = new Button();
            this._btnExport = new Button();
            this._lblKeep = new Label();
            this._numMax = new NumericUpDown();
            this._lblUnit = new Label();
            this._grid = new DataGridView();
            this._colIndex = new DataGridViewTextBoxColumn();
            this._colTime = new DataGridViewTextBoxColumn();
            this._colDirection = new DataGridViewTextBoxColumn();
            this._colClient = new DataGridViewTextBoxColumn();
            this._colType = new DataGridViewTextBoxColumn();
            this._colService = new DataGridViewTextBoxColumn();
            this._colLength = new DataGridViewTextBoxColumn();
            this._colDetail = new DataGridViewTextBoxColumn();
            this._colHex = new DataGridViewTextBoxColumn();

            this._bar.SuspendLayout();
            ((ISupportInitialize)(this._numMax)).BeginInit();
            ((ISupportInitialize)(this._grid)).BeginInit();
            this.SuspendLayout();

            // _timer：界面线程上每 300 ms 移入待显示的报文
            this._timer.Interval = 300;

            // _bar（一行：筛选、搜索、暂停、清空、导出、保留条数）
            this._bar.Dock = DockStyle.Top;
            this._bar.Height = 36;
            this._bar.BackColor = Color.White;
            this._bar.Controls.Add(this._lblUnit);
            this._bar.Controls.Add(this._numMax);
            this._bar.Controls.Add(this._lblKeep);
            this._bar.Controls.Add(this._btnExport);
            this._bar.Controls.Add(this._btnClear);
            this._bar.Controls.Add(this._chkPause);
            this._bar.Controls.Add(this._txtSearch);
            this._bar.Controls.Add(this._lblSearch);
            this._bar.Controls.Add(this._cboFilter);
            this._bar.Controls.Add(this._lblFilter);

            // _lblFilter / _cboFilter
            this._lblFilter.AutoSize = true;
            this._lblFilter.Location = new Point(10, 10);
            this._lblFilter.Text = "方向";
            this._cboFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            this._cboFilter.Location = new Point(48, 6);
            this._cboFilter.Width = 100;
            this._cboFilter.Items.AddRange(new object[] { "全部", "请求", "响应", "错误响应" });
            this._cboFilter.SelectedIndex = 0;

            // _lblSearch / _txtSearch
            this._lblSearch.AutoSize = true;
            this._lblSearch.Location = new Point(164, 10);
            this._lblSearch.Text = "搜索";
            this._txtSearch.Location = new Point(202, 6);
            this._txtSearch.Width = 200;

            // _chkPause
            this._chkPause.AutoSize = true;
            this._chkPause.Location = new Point(416, 8);
            this._chkPause.Text = "暂停";

            // _btnClear / _btnExport
            this._btnClear.Location = new Point(480, 4);
            this._btnClear.Size = new Size(70, 28);
            this._btnClear.Text = "清空";
            this._btnExport.Location = new Point(556, 4);
            this._btnExport.Size = new Size(90, 28);
            this._btnExport.Text = "导出CSV";

            // _lblKeep / _numMax / _lblUnit
            this._lblKeep.AutoSize = true;
            this._lblKeep.Location = new Point(664, 10);
            this._lblKeep.Text = "保留";
            this._numMax.Location = new Point(702, 6);
            this._numMax.Width = 80;
            this._numMax.Minimum = 1;
            this._numMax.Maximum = 100000;
            this._numMax.Increment = 100;
            this._numMax.Value = 3000;
            this._lblUnit.AutoSize = true;
            this._lblUnit.Location = new Point(788, 10);
            this._lblUnit.Text = "条";

            // _colIndex~_colHex
            this._colIndex.HeaderText = "序号";
            this._colIndex.Width = 60;
            this._colTime.HeaderText = "时间";
            this._colTime.Width = 90;
            this._colDirection.HeaderText = "方向";
            this._colDirection.Width = 70;
            this._colClient.HeaderText = "客户端";
            this._colClient.Width = 140;
            this._colType.HeaderText = "类型";
            this._colType.Width = 70;
            this._colService.HeaderText = "服务";
            this._colService.Width = 80;
            this._colLength.HeaderText = "长度";
            this._colLength.Width = 50;
            this._colDetail.HeaderText = "解析";
            this._colDetail.Width = 320;
            this._colHex.HeaderText = "报文（十六进制）";
            this._colHex.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this._colHex.DefaultCellStyle.Font = Ui.MonoSmall;

            // _grid
            this._grid.Columns.AddRange(new DataGridViewColumn[] { this._colIndex, this._colTime, this._colDirection, this._colClient, this._colType, this._colService, this._colLength, this._colDetail, this._colHex });
            foreach (DataGridViewColumn c in this._grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._grid.AllowUserToAddRows = false;
            this._grid.AllowUserToDeleteRows = false;
            this._grid.AllowUserToResizeRows = false;
            this._grid.ReadOnly = true;
            this._grid.RowHeadersVisible = false;
            this._grid.MultiSelect = false;
            this._grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this._grid.BackgroundColor = Color.White;
            this._grid.GridColor = Ui.Border;
            this._grid.Dock = DockStyle.Fill;
            this._grid.RowTemplate.Height = 22;

            // PacketLogControl（_bar 顶部、_grid 填满）
            this.Controls.Add(this._grid);
            this.Controls.Add(this._bar);
            this.Name = "PacketLogControl";
            this.Size = new Size(1000, 300);

            this._bar.ResumeLayout(false);
            this._bar.PerformLayout();
            ((ISupportInitialize)(this._numMax)).EndInit();
            ((ISupportInitialize)(this._grid)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
