using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 主窗口：菜单栏、工作区（各面板放在这里）与状态栏。
    /// </summary>
    internal sealed class FrmMain : Form
    {
        private readonly MenuStrip _menu = new MenuStrip();
        private readonly ToolStripMenuItem _mnuHelp = new ToolStripMenuItem("帮助(&H)");
        private readonly StatusStrip _statusBar = new StatusStrip();
        private readonly ToolStripStatusLabel _lblStatus = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Panel _work = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface };
        private AppConfig _config = AppConfig.Load(AppConfig.DefaultPath);
        /// <summary>PLC 内存，所有面板与 S7 服务共用这一份。</summary>
        private readonly PlcMemory _memory = new PlcMemory();
        private readonly S7DeviceServer _server;
        private readonly ToolStripTextBox _txtPort = new ToolStripTextBox { Width = 60 };
        private readonly ToolStripMenuItem _mnuRun = new ToolStripMenuItem("启动服务");
        private readonly ToolStripStatusLabel _lblStats = new ToolStripStatusLabel();
        private readonly ListBox _log = new ListBox { Dock = DockStyle.Bottom, Height = 150, Font = Ui.MonoSmall, IntegralHeight = false };
        /// <summary>服务器日志来自套接字线程，先入队，由界面定时器移入 _log。</summary>
        private readonly ConcurrentQueue<string> _pendingLog = new ConcurrentQueue<string>();
        private readonly Timer _uiTimer = new Timer();
        private readonly WatchControl _watch = new WatchControl { Dock = DockStyle.Fill };
        /// <summary>底部分页：服务器日志、客户端列表、报文日志。</summary>
        private readonly TabControl _bottom = new TabControl { Dock = DockStyle.Bottom, Height = 230 };
        private readonly ClientListControl _clients = new ClientListControl();
        private readonly PacketLogControl _packets = new PacketLogControl();

        public FrmMain()
        {
            Text = "S7 Simulator";
            Font = Ui.Normal;
            ClientSize = new Size(1200, 760);
            StartPosition = FormStartPosition.CenterScreen;

            _mnuHelp.DropDownItems.Add("快速入门(&Q)", null, (s, e) => ShowChild(new QuickStartDialog()));
            _mnuHelp.DropDownItems.Add("联系方式(&C)", null, (s, e) => ShowChild(new ContactDialog()));
            _menu.Items.Add(_mnuHelp);
            _statusBar.Items.Add(_lblStatus);
            _statusBar.Items.Add(_lblStats);

            _server = new S7DeviceServer(_memory) { Verbose = _config.Verbose, CpuType = CpuProfile.FromIndex(_config.CpuIndex) };
            _server.Log += line => _pendingLog.Enqueue(DateTime.Now.ToString("HH:mm:ss ") + line);
            _txtPort.Text = _config.Port.ToString();
            _menu.Items.Add(new ToolStripLabel("端口"));
            _menu.Items.Add(_txtPort);
            _menu.Items.Add(_mnuRun);
            _mnuRun.Click += (s, e) => ToggleServer();
            _uiTimer.Tick += (s, e) => RefreshServerView();
            Load += (s, e) => { if (_config.AutoStart) ToggleServer(); };
            FormClosed += (s, e) => { _uiTimer.Dispose(); _server.Dispose(); };
            _log.Dock = DockStyle.Fill;
            _bottom.TabPages.Add("服务器日志"); _bottom.TabPages[0].Controls.Add(_log);
            _bottom.TabPages.Add("客户端"); _bottom.TabPages[1].Controls.Add(_clients);
            _bottom.TabPages.Add("报文日志"); _bottom.TabPages[2].Controls.Add(_packets);
            _clients.Status += SetStatus;
            _clients.Init(_server);
            _uiTimer.Tick += (s, e) => _clients.RefreshClients();
            _packets.Status += SetStatus;
            _packets.Init(_config.MaxLogLines, _config.PacketLogEnabled ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packets.log") : null);
            _server.PacketRecorded += _packets.Append;

            Controls.Add(_work);
            Controls.Add(new Splitter { Dock = DockStyle.Bottom });
            Controls.Add(_bottom);
            Controls.Add(_statusBar);
            Controls.Add(_menu);
            MainMenuStrip = _menu;
            FormClosed += (s, e) => _config.Save(AppConfig.DefaultPath);

            _watch.Init(_memory, () => _config.UseS7StringHeader);
            _watch.SetItems(_config.WatchItems);
            _watch.Status += SetStatus;
            _watch.ItemsChanged += () => _config.WatchItems = _watch.GetItems();
            _work.Controls.Add(_watch);
            _uiTimer.Interval = _config.RefreshIntervalMs;
            _uiTimer.Tick += (s, e) => { if (_config.AutoRefresh) _watch.RefreshValues(); };
            _uiTimer.Start();
        }

        /// <summary>状态栏左侧的提示文本；面板的 Status 事件都接到这里。</summary>
        internal void SetStatus(string text)
        {
            _lblStatus.Text = text ?? "";
        }

        /// <summary>在端口框的端口上启动 S7 服务，或停止正在运行的服务。</summary>
        private void ToggleServer()
        {
            if (_server.IsRunning) _server.Stop();
            else
            {
                try { _server.Start(_config.Port = int.Parse(_txtPort.Text)); }
                catch (Exception ex) { SetStatus("端口 " + _txtPort.Text + " 无法监听：" + ex.Message); }
            }
            _mnuRun.Text = _server.IsRunning ? "停止服务" : "启动服务";
            _txtPort.Enabled = !_server.IsRunning;
        }

        /// <summary>界面定时器：移入服务器日志（最多 MaxLogLines 行），刷新状态栏统计。</summary>
        private void RefreshServerView()
        {
            if (!_pendingLog.IsEmpty)
            {
                _log.BeginUpdate();
                string line;
                while (_pendingLog.TryDequeue(out line)) _log.Items.Add(line);
                while (_log.Items.Count > _config.MaxLogLines) _log.Items.RemoveAt(0);
                _log.TopIndex = _log.Items.Count - 1;
                _log.EndUpdate();
            }
            S7ServerStats st = _server.Stats;
            _lblStats.Text = "请求 " + st.TotalRequests + "  读 " + st.ReadRequests + "  写 " + st.WriteRequests + "  错误 " + st.FailedRequests
                + "  收/发 " + st.BytesIn + "/" + st.BytesOut + " 字节  客户端 " + _server.ClientCount;
        }

        private void ShowChild(Form dialog)
        {
            using (dialog) dialog.ShowDialog(this);
        }
    }
}
