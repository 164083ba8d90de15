/*
 * A WinForms control that shows the clients connected to an S7DeviceServer in a read-only grid,
 * with buttons to reload the list and to disconnect the selected client. Init stores the server,
 * adds the nine columns to the grid and fills it once. Before Init, RefreshClients does nothing.
 * Each refresh asks the server for its clients, turns each one into display text and adds one row
 * per client. It restores the previous selection by ID and colours rows that carry a warning.
 * Disconnecting reads the ID from the first column and hands it to the server, and both buttons
 * report their result through the Status event.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>已连接客户端列表，可断开。</summary>
    internal sealed class ClientListControl : UserControl
    {
        /// <summary>
        /// Stays null until Init runs, and RefreshClients checks it before doing anything.
        /// </summary>
        private S7DeviceServer _server;              
        private IContainer components = null;
        private Panel _bar;
        private Button _btnRefresh;
        private Button _btnDisconnect;
        private Label _lblHintTop;
        private Label _lblHint;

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

        /// <summary>
        /// Raised with a short message after loading, refreshing or trying to disconnect; the
        /// message is skipped when no handler is attached.
        /// </summary>
        public event Action<string> Status;              

        public ClientListControl()
        {
            InitializeComponent();                            
            this.Dock = DockStyle.Fill;                       
        }

        /// <summary>
        /// Call this once after construction: the grid has no columns until BindEvents runs, so
        /// rows added before then would have nowhere to go.
        /// </summary>
        public void Init(S7DeviceServer server)
        {
            _server = server;                          
            BindEvents();                              
            RefreshClients();                          
            RaiseStatus("客户端列表已加载。");         
        }

        private void BindEvents()
        {
            // The columns are added by hand below, so automatic column generation is turned off.
            _grid.AutoGenerateColumns = false;             
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            _grid.AllowUserToAddRows = false;              
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;

            _grid.ReadOnly = true;                         

            _grid.RowHeadersVisible = false;               // 关闭行头
            _grid.ColumnHeadersVisible = true;           // 打开列标题
            _grid.MultiSelect = false;                     // 只选中一行即可

            // Rows are later added by position, so the values in RefreshClients must stay in the
            // same order as these nine columns.
            _grid.Columns.Clear();
            _grid.Columns.Add(_col0);
            _grid.Columns.Add(_col1);
            _grid.Columns.Add(_col2);
            _grid.Columns.Add(_col3);
            _grid.Columns.Add(_col4);
            _grid.Columns.Add(_col5);
            _grid.Columns.Add(_col6);
            _grid.Columns.Add(_col7);
            _grid.Columns.Add(_col8);
        }

        public void RefreshClients()
        {
            if (_server == null) return;
            // The grid is rebuilt on every refresh (the main window's timer); the selected client
            // is selected again while it stays connected.
            object selectedId = _grid.CurrentRow == null ? null : _grid.CurrentRow.Cells[0].Value;
            _grid.Rows.Clear();

            var list = _server.GetClients();

            foreach (var c in list)
            {
                // 先算出更直观的文本
                string opText =
                    (c.LastOpKind == "读" || c.LastOpKind == "写")
                        ? (c.LastOpKind + " " + c.LastOpArea + " " + c.LastOpAddress + "（" + c.LastOpLength + "字节）")
                        : "";

                // DateTime.MinValue means no time was recorded, and such times show as an empty
                // cell instead of year 0001.
                string connectedAtText =
                    (c.ConnectedAt > DateTime.MinValue)
                        ? c.ConnectedAt.ToString("yyyy-MM-dd HH:mm:ss")
                        : "";

                string heartbeatText =
                    (c.LastActiveAt > DateTime.MinValue)
                        ? c.LastActiveAt.ToString("yyyy-MM-dd HH:mm:ss")
                        : "";

                // The ticks are read again as UTC before conversion, so the value is shifted to
                // local time whatever Kind it carried.
                DateTime lastSeenLocal = new DateTime(
                    c.LastSeenUtc.Ticks,
                    DateTimeKind.Utc).ToLocalTime();

                string lastSeenText = lastSeenLocal.ToString("HH:mm:ss");

                // This text goes into column 4, which is hidden.
                string statusText =
                    (c.State == null || c.State.Length == 0)
                        ? (c.Remote + " 已连接")
                        : (c.Remote + " " + c.State);

                // The item only gathers the values for one row and is not kept after the row is
                // built.
                var item = new ClientListItem();
                item.Id = c.Id;
                item.IpText = c.Remote;
                item.OpText = opText;
                item.ConnectedAtText = connectedAtText;
                item.DbBytes = c.DbLen;
                item.MbBytes = c.MbLen;
                item.HeartbeatText = heartbeatText;
                item.LastSeenText = lastSeenText;
                item.StatusText = statusText;

                //添加进列表
                int i = _grid.Rows.Add(
                    item.Id,
                    item.IpText,
                    item.OpText,
                    item.ConnectedAtText,
                    item.StatusText,   // 4 (未用)，隐藏
                    item.DbBytes,
                    item.MbBytes,
                    item.HeartbeatText,
                    item.LastSeenText
                );
                var drow = _grid.Rows[i];  // 刚添加的那一行
                // Boxed int equality matches the ID saved before Rows.Clear, so the same client
                // becomes current again; if that client has gone, no row is selected.
                if (item.Id.Equals(selectedId)) _grid.CurrentCell = drow.Cells[0];
                if (c.IsWarn)
                {
                    drow.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(255, 250, 220); 
                }

                // Warning rows get a pale yellow background and a darker yellow selection colour.
                // Every other row gets white, with steel-blue selection, because a row's style is
                // set fresh on each rebuild.
                if (c.IsWarn)
                {
                    drow.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(255, 250, 220); 
                    drow.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;                   
                    drow.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(255, 224, 158); 
                    drow.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.Black;          
                }
                else
                {
                    drow.DefaultCellStyle.BackColor = System.Drawing.Color.White;
                    drow.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;
                    drow.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.LightSteelBlue; 
                    drow.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.Black;         
                }

            }
        }

        private void RaiseStatus(string text)
        {
            if (Status != null) Status(text);        
        }

        //Dispose、初始化控件、网格与列  
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();                   // 释放组件
            }
            base.Dispose(disposing);                  // 基类释放
        }

        /// <summary>
        /// _grid is added before _bar, so the docked bar takes the top 64 pixels and the grid fills
        /// the space left below it.
        /// </summary>
        private void InitializeComponent()
        {
            this._bar = new Panel();         
            this._btnRefresh = new Button(); 
            this._btnDisconnect = new Button();  
            this._lblHintTop = new Label();
            this._lblHint = new Label();

            // 
            // _bar
            this._bar.Dock = DockStyle.Top;  
            this._bar.Height = 64;           
            this._bar.Controls.Add(this._lblHint);
            this._bar.Controls.Add(this._lblHintTop);
            this._bar.Controls.Add(this._btnDisconnect);
            this._bar.Controls.Add(this._btnRefresh);

            // 
            // _btnRefresh
            // 
            this._btnRefresh.Location = new Point(12, 8);   // 首排、最左
            this._btnRefresh.Size = new Size(100, 30);
            this._btnRefresh.Text = "刷新";
            this._btnRefresh.Click += new EventHandler(this.OnRefreshClick);

            // 
            // _btnDisconnect
            // 
            this._btnDisconnect.Location = new Point(120, 8);// 首排、右一
            this._btnDisconnect.Size = new Size(140, 30);
            this._btnDisconnect.Text = "断开所选客户端";
            this._btnDisconnect.Click += new EventHandler(this.OnDisconnectClick);


            // 
            // 顶部提示文字
            // 
            this._lblHintTop.Location = new Point(300, 12);
            this._lblHintTop.Size = new Size(560, 25);    // 足够放一行字
            this._lblHintTop.Text = "双击第一列可以添加还可以升级！";
            this._lblHintTop.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            this._lblHintTop.BackColor = System.Drawing.Color.LightBlue;
            // 
            // _grid
            //
            this._grid = new DataGridView();
            this._grid.Dock = DockStyle.Fill;              // 网格填满剩余区域

            // 
            // 分频状态
            // 
            this._lblHint.Location = new Point(300, 35);
            this._lblHint.Size = new Size(500, 15);
            this._lblHint.Text = "分频延迟1秒后自动刷新。";

            // 
            // _col0~_col8
            // 
            this._col0 = new DataGridViewTextBoxColumn();
            this._col1 = new DataGridViewTextBoxColumn();
            this._col2 = new DataGridViewTextBoxColumn();
            this._col3 = new DataGridViewTextBoxColumn();
            this._col4 = new DataGridViewTextBoxColumn();
            this._col5 = new DataGridViewTextBoxColumn();
            this._col6 = new DataGridViewTextBoxColumn();
            this._col7 = new DataGridViewTextBoxColumn();
            this._col8 = new DataGridViewTextBoxColumn();

            ((ISupportInitialize)(this._grid)).BeginInit();  // 开始初始化
            this.SuspendLayout();                            // 挂起布局

            // 
            // _col0~_col8（表头居中 + 列宽/顺序/只读）
            // 
            // 共用对齐样式
            var AlignCenter = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter
            };

            // 0 ID
            this._col0.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this._col0.HeaderText = "ID";
            this._col0.Name = "Col0";
            this._col0.ReadOnly = true;
            this._col0.Width = 80;
            this._col0.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col0.DefaultCellStyle = AlignCenter;

            // 1 IP
            this._col1.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this._col1.HeaderText = "IP";
            this._col1.Name = "Col1";
            this._col1.ReadOnly = true;
            this._col1.Width = 160;
            this._col1.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col1.DefaultCellStyle = AlignCenter;

            // 2 操作
            this._col2.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this._col2.HeaderText = "操作";
            this._col2.Name = "Col2";
            this._col2.ReadOnly = true;
            this._col2.Width = 140;
            this._col2.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col2.DefaultCellStyle = AlignCenter;

            // 3 连接时间
            this._col3.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this._col3.HeaderText = "连接时间";
            this._col3.Name = "Col3";
            this._col3.ReadOnly = true;
            this._col3.Width = 150;
            this._col3.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col3.DefaultCellStyle = AlignCenter;

            // 4 (未用)  —— 隐藏，不影响显示
            this._col4.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this._col4.HeaderText = "(未用)";
            this._col4.Name = "Col4";
            this._col4.ReadOnly = true;
            this._col4.Visible = false;
            this._col4.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col4.DefaultCellStyle = AlignCenter;

            // 5 DB
            this._col5.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this._col5.HeaderText = "DB";
            this._col5.Name = "Col5";
            this._col5.ReadOnly = true;
            this._col5.Width = 120;
            this._col5.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col5.DefaultCellStyle = AlignCenter;

            // 6 MB
            this._col6.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this._col6.HeaderText = "MB";
            this._col6.Name = "Col6";
            this._col6.ReadOnly = true;
            this._col6.Width = 120;
            this._col6.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col6.DefaultCellStyle = AlignCenter;

            // 7 心跳
            this._col7.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this._col7.HeaderText = "心跳";
            this._col7.Name = "Col7";
            this._col7.ReadOnly = true;
            this._col7.Width = 150;
            this._col7.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col7.DefaultCellStyle = AlignCenter;

            // 8 最后活动
            this._col8.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this._col8.HeaderText = "最后活动";
            this._col8.Name = "Col8";
            this._col8.ReadOnly = true;
            this._col8.Width = 130;
            this._col8.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col8.DefaultCellStyle = AlignCenter;

            // 
            // 其它网格属性（开关允许编辑）
            // 
            this._grid.AllowUserToAddRows = false;
            this._grid.AllowUserToDeleteRows = false;
            this._grid.AllowUserToResizeRows = false;
            this._grid.ReadOnly = true;
            // 
            // _bar
            // 
            
            this._bar.Height = 64;  // 两行布局需要更高一点

            // 
            // 统一设置第一列居中
            // 
            var cIdHeader = new System.Windows.Forms.DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter
            };
            this._grid.ColumnHeadersDefaultCellStyle = cIdHeader;

            var cIdCell = new System.Windows.Forms.DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter
            };
            this._col0.DefaultCellStyle = cIdCell;

            // 
            // ClientListControl（用户控件本体）
            // 
            this.Controls.Add(this._grid);                   // _bar 顶部、_grid 填满
            this.Controls.Add(this._bar);
            this.Name = "ClientListControl";                 
            this.Size = new Size(1000, 550);              

            ((ISupportInitialize)(this._grid)).EndInit();    // 结束初始化
            this.ResumeLayout(false);                        // 恢复布局
        }

        // 刷新
        private void OnRefreshClick(object sender, EventArgs e)
        {
            // The list is reloaded before the status message is raised.
            this.RefreshClients();
            this.RaiseStatus("刷新客户端列表。");
            return;
        }

        // 断开所选客户端
        private void OnDisconnectClick(object sender, EventArgs e)
        {
            //没有选中时提示  
            if (this._grid.CurrentRow == null || this._grid.CurrentRow.IsNewRow)
            {
                // Nothing is sent to the server when no row is current.
                MessageBox.Show("请先选择一个客户端再进行断开操作。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 当前客户端ID
            DataGridViewRow row = this._grid.Rows[this._grid.CurrentRow.Index];
            // The cell is read by column name, so it stays tied to the ID column even if the
            // columns are moved.
            object idObj = row.Cells[this._col0.Name].Value;
            // An empty cell becomes ID 0, which is still passed to the server.
            int id = ((idObj == null) ? 0 : Convert.ToInt32(idObj));

            // —— 唤醒会话并释放其Socket —— 
            bool ok = this._server.WakeDispose(id);

            // WakeDispose returning false is reported as the client having probably already gone.
            if (ok) this.RaiseStatus(string.Concat(new string[] { "已请求断开客户端（ID=", id.ToString(), "）。" }));
            else this.RaiseStatus("断开失败：客户端可能已退出。");
            // The list is reloaded so that a client which has gone disappears from it.
            this.RefreshClients();  // 同步列表
            return;
        }      
    }

    /// <summary>客户端列表的一行：按列顺序的显示文本与数值。</summary>
    internal sealed class ClientListItem
    {
        /// <summary>
        /// The ID is written to the first column and used to find the selected row again after each
        /// refresh.
        /// </summary>
        public int Id { get; set; }
        public string IpText { get; set; }
        public string OpText { get; set; }
        public string ConnectedAtText { get; set; }
        public int DbBytes { get; set; }
        public int MbBytes { get; set; }
        public string HeartbeatText { get; set; }
        public string LastSeenText { get; set; }
        /// <summary>
        /// Kept for the hidden fifth column, which is not shown to the user.
        /// </summary>
        public string StatusText { get; set; }
    }
}
