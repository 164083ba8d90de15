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
        /// Queue&lt;T&gt; and List&lt;T&gt; are not thread-safe, so any access shared between
        /// threads must hold this lock.
        /// </summary>
        private readonly object _sync;
        private readonly Queue<S7PacketRecord> _pending;
        private readonly List<S7PacketRecord> _records;
        /// <summary>
        /// This is the Windows Forms timer, so its Tick runs on the UI thread and may touch the
        /// controls directly.
        /// </summary>
        private Timer _timer;
        private int _maxLines;
        /// <summary>
        /// Volatile, so a write on one thread is seen by other threads without taking _sync.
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
        private DataGridViewTextBoxColumn _col0;
        private DataGridViewTextBoxColumn _col1;
        private DataGridViewTextBoxColumn _col2;
        private DataGridViewTextBoxColumn _col3;
        private DataGridViewTextBoxColumn _col4;
        private DataGridViewTextBoxColumn _col5;
        private DataGridViewTextBoxColumn _col6;
        private DataGridViewTextBoxColumn _col7;
        private DataGridViewTextBoxColumn _col8;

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
            _timer.Start();
        }

        /// <summary>列表保留的最多条数（取 AppConfig.MaxLogLines）与逐包日志文件。</summary>
        public void Init(int maxLines, string logFile)
        {
            LogFile = logFile;
            _numMax.Value = Math.Max(_numMax.Minimum, Math.Min(_numMax.Maximum, maxLines));
        }

        private void BindEvents()
        {
            _timer.Tick += (s, e) => Flush();
            _cboFilter.SelectedIndexChanged += (s, e) => Rebuild();
            _txtSearch.TextChanged += (s, e) => Rebuild();
            _chkPause.CheckedChanged += (s, e) => { if (!_chkPause.Checked) Rebuild(); };
            _btnClear.Click += (s, e) => ClearAll();
            _btnExport.Click += (s, e) => Export();
            // Flush also cuts the kept records down to the new limit.
            _numMax.ValueChanged += (s, e) => { _maxLines = (int)_numMax.Value; Flush(); Rebuild(); };
        }

        /// <summary>收到一条报文记录。可在任意线程（服务器的套接字线程）调用，记录先入队，由定时器移入列表。</summary>
        public void Append(S7PacketRecord rec)
        {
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
                batch = _pending.ToArray();
                _pending.Clear();
            }
            if (batch.Length > 0) WriteLogFile(batch);
            _records.AddRange(batch);
            if (_records.Count > _maxLines) _records.RemoveRange(0, _records.Count - _maxLines);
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
            if (_cboFilter.SelectedIndex > 0 && r.Direction != (string)_cboFilter.SelectedItem) return false;
            string key = _txtSearch.Text.Trim();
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
            if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[_grid.Rows.Count - 1].Cells[0];
        }

        private void AddRow(S7PacketRecord r)
        {
            int i = _grid.Rows.Add(r.Index, r.Time.ToString("HH:mm:ss.fff"), r.Direction, r.ClientAddress, r.PduType,
                r.Service, r.RawBytes == null ? 0 : r.RawBytes.Length, Detail(r), r.S7Hex);
            _grid.Rows[i].Tag = r;
            if (r.IsError) _grid.Rows[i].DefaultCellStyle.ForeColor = Ui.Danger;
        }

        /// <summary>解析文本每部分一行，列表与文件里合为一行。</summary>
        private static string Detail(S7PacketRecord r)
        {
            return r.DecodedS7Pdu == null ? "" : r.DecodedS7Pdu.Replace("\r", "").Replace("\n", " | ");
        }

        /// <summary>一条记录的 CSV 行，列同表格：导出、日志文件与搜索共用。</summary>
        private static string Line(S7PacketRecord r)
        {
            return string.Join(",", new[] { r.Index.ToString(), r.Time.ToString("yyyy-MM-dd HH:mm:ss.fff"), WatchControl.Csv(r.Direction), WatchControl.Csv(r.ClientAddress),
                r.PduType.ToString(), WatchControl.Csv(r.Service), (r.RawBytes == null ? 0 : r.RawBytes.Length).ToString(), WatchControl.Csv(Detail(r)), WatchControl.Csv(r.S7Hex) });
        }

        private void ClearAll()
        {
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
                        foreach (DataGridViewRow row in _grid.Rows) sw.WriteLine(Line((S7PacketRecord)row.Tag));
                    }
                    RaiseStatus("报文日志已导出：" + sfd.FileName);
                }
                catch (Exception ex) { RaiseStatus("导出失败：" + ex.Message); }
            }
        }

        private void RaiseStatus(string text)
        {
            if (Status != null) Status(text);
        }

        protected override void Dispose(bool disposing)
        {
            // Records that still arrive from socket threads are dropped from here on.
            _shuttingDown = true;
            if (disposing && (components != null))
            {
                components.Dispose();                   // 释放组件（含定时器）
            }
            base.Dispose(disposing);
        }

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
            this._col0 = new DataGridViewTextBoxColumn();
            this._col1 = new DataGridViewTextBoxColumn();
            this._col2 = new DataGridViewTextBoxColumn();
            this._col3 = new DataGridViewTextBoxColumn();
            this._col4 = new DataGridViewTextBoxColumn();
            this._col5 = new DataGridViewTextBoxColumn();
            this._col6 = new DataGridViewTextBoxColumn();
            this._col7 = new DataGridViewTextBoxColumn();
            this._col8 = new DataGridViewTextBoxColumn();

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

            // _col0~_col8
            this._col0.HeaderText = "序号";
            this._col0.Width = 60;
            this._col1.HeaderText = "时间";
            this._col1.Width = 90;
            this._col2.HeaderText = "方向";
            this._col2.Width = 70;
            this._col3.HeaderText = "客户端";
            this._col3.Width = 140;
            this._col4.HeaderText = "类型";
            this._col4.Width = 70;
            this._col5.HeaderText = "服务";
            this._col5.Width = 80;
            this._col6.HeaderText = "长度";
            this._col6.Width = 50;
            this._col7.HeaderText = "解析";
            this._col7.Width = 320;
            this._col8.HeaderText = "报文（十六进制）";
            this._col8.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this._col8.DefaultCellStyle.Font = Ui.MonoSmall;

            // _grid
            this._grid.Columns.AddRange(new DataGridViewColumn[] { this._col0, this._col1, this._col2, this._col3, this._col4, this._col5, this._col6, this._col7, this._col8 });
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
