/*
 * Builds the simulator's main window and wires one shared PlcMemory into the S7 server, the watch
 * table, the rule engine and the logic editor. Server threads only enqueue log lines or marshal
 * client changes, while a single UI timer drains the log, refreshes client and watch views and
 * updates the rule runtime. Projects move as JSON between panels and disk through CollectProject
 * and ShowProject. AppConfig is loaded when the form is created, mirrors the open project, and is
 * saved when the form closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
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
        /// <summary>
        /// Loaded during field initialisation, before the constructor body runs, so every panel set
        /// up below reads the stored settings.
        /// </summary>
        private AppConfig _config = AppConfig.Load(AppConfig.DefaultPath);
        /// <summary>PLC 内存，所有面板与 S7 服务共用这一份。</summary>
        private readonly PlcMemory _memory = new PlcMemory();
        private readonly S7DeviceServer _server;
        private readonly ToolStripTextBox _txtPort = new ToolStripTextBox { Width = 60, TextBox = { MinimumSize = new Size(60, 0) } };
        private readonly ToolStripMenuItem _mnuRun = new ToolStripMenuItem("启动服务");
        private readonly ToolStripStatusLabel _lblStats = new ToolStripStatusLabel();
        private readonly ListBox _log = new ListBox { Dock = DockStyle.Fill, Font = Ui.MonoSmall, IntegralHeight = false };
        /// <summary>服务器日志来自套接字线程，先入队，由界面定时器移入 _log。</summary>
        private readonly ConcurrentQueue<string> _pendingLog = new ConcurrentQueue<string>();
        /// <summary>
        /// This is the Windows Forms timer, so its Tick handlers run on the UI thread and may touch
        /// controls directly.
        /// </summary>
        private readonly Timer _uiTimer = new Timer();
        private readonly WatchControl _watch = new WatchControl { Dock = DockStyle.Fill };
        private readonly RuleEditorControl _rules = new RuleEditorControl { Dock = DockStyle.Left, Width = 520 };
        private readonly SimEngine _engine;
        private readonly ScanScheduler _scheduler;
        private readonly PlcRuntime _runtime;
        /// <summary>当前项目与其文件（新建后尚未保存时为 null）。</summary>
        private PlcProject _project = new PlcProject { Name = "新项目" };
        private string _projectPath;
        /// <summary>底部分页：服务器日志、客户端列表、报文日志。</summary>
        private readonly TabControl _bottom = new TabControl { Dock = DockStyle.Bottom, Height = 230 };
        private readonly ClientListControl _clients = new ClientListControl();
        private readonly PacketLogControl _packets = new PacketLogControl();
        private readonly LogicEditorControl _logic = new LogicEditorControl();

        public FrmMain()
        {
            Font = Ui.Normal;
            ClientSize = new Size(1200, 760);
            StartPosition = FormStartPosition.CenterScreen;

            _mnuHelp.DropDownItems.Add("快速入门(&Q)", null, (s, e) => ShowChild(new QuickStartDialog()));
            _mnuHelp.DropDownItems.Add("联系方式(&C)", null, (s, e) => ShowChild(new ContactDialog()));
            // Centres the dialog over the main window. For example, a 1200-wide form at Left 100
            // and a 400-wide dialog gives x = 100 + 400 = 500.
            _mnuHelp.DropDownItems.Add("关于(&A)", null, (s, e) => { var d = new AboutDialog(); d.Location = new Point(Left + (Width - d.Width) / 2, Top + (Height - d.Height) / 2); ShowChild(d); });
            _menu.Items.Add(_mnuHelp);
            _statusBar.Items.Add(_lblStatus);
            _statusBar.Items.Add(_lblStats);

            _server = new S7DeviceServer(_memory) { Verbose = _config.Verbose, CpuType = CpuProfile.FromIndex(_config.CpuIndex) };
            // Raised on socket threads, so the handler only queues the line. The timestamp is the
            // time the line was queued, not the time it is shown.
            _server.Log += line => _pendingLog.Enqueue(DateTime.Now.ToString("HH:mm:ss ") + line);
            _txtPort.Text = _config.Port.ToString();
            _menu.Items.Add(new ToolStripLabel("端口"));
            _menu.Items.Add(_txtPort);
            _menu.Items.Add(_mnuRun);
            _mnuRun.Click += (s, e) => ToggleServer();
            _uiTimer.Tick += (s, e) => RefreshServerView();
            // The auto start waits for Load. A failed listen then shows in the status bar like a
            // manual start.
            Load += (s, e) => { if (_config.AutoStart) ToggleServer(); };
            _bottom.TabPages.Add("服务器日志"); _bottom.TabPages[0].Controls.Add(_log);
            _bottom.TabPages.Add("客户端"); _bottom.TabPages[1].Controls.Add(_clients);
            _bottom.TabPages.Add("报文日志"); _bottom.TabPages[2].Controls.Add(_packets);
            _clients.Status += SetStatus;
            _clients.Init(_server);
            _uiTimer.Tick += (s, e) => _clients.RefreshClients();
            // Changes can arrive from other threads, so the refresh is marshalled with
            // BeginInvoke. That call needs a live window handle, which the guard checks.
            _server.ClientsChanged += () => { if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)_clients.RefreshClients); };
            _packets.Status += SetStatus;
            // A null path is passed when packet logging is off in the config.
            _packets.Init(_config.MaxLogLines, _config.PacketLogEnabled ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packets.log") : null);
            _server.PacketRecorded += _packets.Append;

            // Docked controls added later claim their edge first. The menu takes the top, then the
            // status bar and the bottom tabs take the bottom, the splitter sits above the tabs,
            // and _work fills what is left.
            Controls.Add(_work);
            Controls.Add(new Splitter { Dock = DockStyle.Bottom });
            Controls.Add(_bottom);
            Controls.Add(_statusBar);
            Controls.Add(_menu);
            MainMenuStrip = _menu;
            // This runs after the FormClosing save, so a LastProjectPath updated there is written
            // too.
            FormClosed += (s, e) => _config.Save(AppConfig.DefaultPath);

            // The header flag is read through a lambda on each use, so a later config change takes
            // effect without calling Init again.
            _watch.Init(_memory, () => _config.UseS7StringHeader);
            _watch.SetItems(_config.WatchItems);
            _watch.Status += SetStatus;
            _watch.ItemsChanged += () => _config.WatchItems = _watch.GetItems();
            _work.Controls.Add(_watch);
            // 仿真规则：面板编辑规则，ScanScheduler 周期驱动 SimEngine 写入 _memory
            _engine = new SimEngine(_memory, () => _config.UseS7StringHeader);
            _logic.Init(_memory);
            _runtime = _logic.GetRuntime();
            _scheduler = new ScanScheduler(_engine, _runtime);
            _rules.WatchSource = () => _config.WatchItems;
            _rules.SetRules(_config.Rules);
            _engine.SetRules(_config.Rules);
            // One assignment stores the edited rules in the config and hands the same list to the
            // engine.
            _rules.RulesChanged += () => _engine.SetRules(_config.Rules = _rules.GetRules());
            // Flips the engine relative to its current state, then reads IsRunning back so the
            // button matches the actual result.
            _rules.ToggleEngine += () => { _scheduler.SetEngineEnabled(!_engine.IsRunning); _rules.SetEngineState(_engine.IsRunning); };
            _rules.Status += SetStatus;
            _work.Controls.Add(new Splitter { Dock = DockStyle.Left });
            _work.Controls.Add(_rules);
            // The interval is read only here, so changing RefreshIntervalMs later has no effect
            // until restart.
            _uiTimer.Interval = _config.RefreshIntervalMs;
            _uiTimer.Tick += (s, e) => { if (_config.AutoRefresh) _watch.RefreshValues(); _rules.RefreshRuntime(); };
            _uiTimer.Start();
            // PLC 逻辑：工作区分页，监控表与规则一页，逻辑编辑器一页；运行/停止与扫描周期交给 ScanScheduler
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add("监控与规则"); tabs.TabPages.Add("PLC 逻辑");
            while (_work.Controls.Count > 0) tabs.TabPages[0].Controls.Add(_work.Controls[0]);
            tabs.TabPages[1].Controls.Add(_logic);
            _work.Controls.Add(tabs);
            _logic.Status += SetStatus;
            _logic.RequestRun = on => _scheduler.SetLogicEnabled(on);
            _logic.RequestScanInterval = ms => _scheduler.SetInterval(ms);
            // The out message is discarded.
            _logic.VariableAdded += w => _watch.AddVariable(w, out string _);
            // Only the side effect matters: CollectProject copies panel state into _project, and
            // its return value is ignored.
            _logic.SourceChanged += () => CollectProject();
            _watch.ItemsChanged += () => _logic.SetExternalVars(_config.WatchItems);
            _rules.RulesChanged += () => _logic.SetOccupiedKeys(RuleKeys());
            _logic.SetIntelliSense(_config.LogicIntelliSense);
            _logic.SetExternalVars(_config.WatchItems);
            _logic.SetOccupiedKeys(RuleKeys());
            // Starts from the config's program. If the last project still exists, OpenProject
            // below replaces it.
            _logic.LoadProgram(_config.LogicSource, _config.LogicScanMs, _config.LogicEnabled, _config.LadderJson, _config.LogicMode, _config.LogicMonitoring);
            FormClosing += (s, e) => { if (_projectPath != null) SaveProject(_projectPath); };
            Disposed += (s, e) => { _uiTimer.Dispose(); _server.Dispose(); _scheduler.Dispose(); _engine.Dispose(); _runtime.Dispose(); _logic.Shutdown(); };
            // 项目：新建 / 编辑 / 打开 / 保存；启动时再打开上次的项目
            var mnuProject = new ToolStripMenuItem("项目(&P)");
            mnuProject.DropDownItems.Add("新建(&N)...", null, (s, e) => NewProject());
            mnuProject.DropDownItems.Add("编辑(&E)...", null, (s, e) => EditProject());
            mnuProject.DropDownItems.Add("打开(&O)...", null, (s, e) => { string path = AskPath(new OpenFileDialog()); if (path != null) OpenProject(path); });
            // New and imported projects have no path, so their first save asks for a file name.
            mnuProject.DropDownItems.Add("保存(&S)", null, (s, e) => { string path = _projectPath ?? AskPath(new SaveFileDialog { FileName = _project.Name + ".pro" }); if (path != null) SaveProject(path); });
            mnuProject.DropDownItems.Add("从 TIA Portal 导入(&T)...", null, (s, e) => ImportTia());
            _menu.Items.Insert(0, mnuProject);
            Text = _project.Name + " - S7 Simulator";
            // File.Exists returns false for a null or missing path, and then the config defaults
            // stay in place.
            if (File.Exists(_config.LastProjectPath)) OpenProject(_config.LastProjectPath);
        }

        /// <summary>把项目交给各面板（打开或新建项目时）。</summary>
        private void ShowProject(PlcProject p, string path)
        {
            // The project's lists are written into the config as well, so watch items and rules in
            // the config follow the open project.
            _watch.SetItems(_config.WatchItems = p.WatchItems);
            _rules.SetRules(_config.Rules = p.Rules);
            _engine.SetRules(_config.Rules);
            // The logic is stopped before the new program is loaded.
            _logic.SetExternalVars(p.WatchItems); _logic.SetOccupiedKeys(RuleKeys()); _logic.Stop();
            _logic.LoadProgram(p.LogicSource, p.LogicScanMs, p.LogicEnabled, p.LadderJson, p.LogicMode, p.LogicMonitoring);
            _project = p;
            // New and imported projects pass null here, which also clears LastProjectPath until
            // they are saved.
            _config.LastProjectPath = _projectPath = path;
            Text = p.Name + " - S7 Simulator";
        }

        /// <summary>从各面板收集当前项目的内容（保存项目时）。</summary>
        private PlcProject CollectProject()
        {
            // Updates the current _project in place and returns that same instance.
            _project.WatchItems = _watch.GetItems();
            _project.Rules = _rules.GetRules();
            _project.LogicSource = _logic.GetSource(); _project.LogicScanMs = _logic.GetScanIntervalMs(); _project.LogicEnabled = _logic.IsLogicRunning();
            _project.LadderJson = _logic.GetLadderJson(); _project.LogicMode = _logic.GetMode(); _project.LogicMonitoring = _logic.IsMonitoring();
            return _project;
        }

        /// <summary>仿真规则写的地址键：逻辑程序也用到时标为冲突。</summary>
        private List<string> RuleKeys()
        {
            var keys = new List<string>();
            // Parsed addresses are normalised through LogicTypes.Key. An address that fails to
            // parse is kept as raw text, so the list has one entry per rule, duplicates included.
            foreach (SimRule r in _rules.GetRules()) keys.Add(S7Address.TryParse(r.Address, out S7Address a, out string _) ? LogicTypes.Key(a) : r.Address);
            return keys;
        }

        /// <summary>新建项目：默认的监控项与规则。</summary>
        private void NewProject()
        {
            using (ProjectDialog dlg = ProjectDialog.CreateNew("新项目"))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                AppConfig d = AppConfig.CreateDefault();
                // Watch items and rules come from a fresh default config. The new project has no
                // file yet.
                ShowProject(new PlcProject { Name = dlg.ProjectName, Description = dlg.Description, WatchItems = d.WatchItems, Rules = d.Rules }, null);
            }
        }

        private void EditProject()
        {
            using (ProjectDialog dlg = ProjectDialog.CreateEdit(_project))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Only the name and description change, and nothing is written until the project
                // is saved.
                _project.Name = dlg.ProjectName;
                _project.Description = dlg.Description;
                Text = _project.Name + " - S7 Simulator";
            }
        }

        /// <summary>读入项目文件并交给各面板；文件坏了只在状态栏报告，当前项目不变。</summary>
        private void OpenProject(string path)
        {
            try
            {
                // If reading or deserialising throws, ShowProject is never reached and the open
                // project stays as it was.
                ShowProject(JsonConvert.DeserializeObject<PlcProject>(File.ReadAllText(path, Encoding.UTF8)), path);
                SetStatus("已打开项目：" + path);
            }
            catch (Exception ex) { SetStatus("无法打开项目 " + path + "：" + ex.Message); }
        }

        private void SaveProject(string path)
        {
            try
            {
                // On failure the exception skips the path update, so _projectPath keeps its old
                // value.
                File.WriteAllText(path, JsonConvert.SerializeObject(CollectProject(), Formatting.Indented), Encoding.UTF8);
                _config.LastProjectPath = _projectPath = path;
                SetStatus("已保存项目：" + path);
            }
            catch (Exception ex) { SetStatus("无法保存项目 " + path + "：" + ex.Message); }
        }

        /// <summary>从 TIA Portal 导入：进度对话框里运行导入，显示汇总，导入的项目作为新项目打开。</summary>
        private void ImportTia()
        {
            var summary = new TiaImportSummary();
            PlcProject p = null;
            TiaExportProgressForm dlg = null;
            // dlg is declared first so the lambda can refer to dlg.PickPlc. The lambda runs inside
            // ShowDialog, and p stays null unless the import produces a project.
            using (dlg = new TiaExportProgressForm("从 TIA Portal 导入", log => TiaImporter.Run(dlg.PickPlc, log, summary, out p)))
                dlg.ShowDialog(this);
            // The summary is shown whether or not a project came back.
            MessageBox.Show(this, summary.Short + Environment.NewLine + string.Join(Environment.NewLine, summary.Messages), "从 TIA Portal 导入",
                MessageBoxButtons.OK, summary.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (p != null) ShowProject(p, null);
        }

        /// <summary>项目文件的打开 / 保存对话框；取消时为 null。</summary>
        private string AskPath(FileDialog dlg)
        {
            // The dialog passed in is disposed here, so callers hand over a new one each time.
            using (dlg)
            {
                dlg.Filter = "项目文件 (*.pro)|*.pro|所有文件 (*.*)|*.*";
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
            }
        }

        /// <summary>状态栏左侧的提示文本；面板的 Status 事件都接到这里。</summary>
        internal void SetStatus(string text)
        {
            // A null text clears the label.
            _lblStatus.Text = text ?? "";
        }

        /// <summary>在端口框的端口上启动 S7 服务，或停止正在运行的服务。</summary>
        private void ToggleServer()
        {
            if (_server.IsRunning) _server.Stop();
            else
            {
                // int.Parse failures, such as "abc", are caught here as well. A valid number is
                // stored in the config before Start, so it is kept even if listening fails.
                try { _server.Start(_config.Port = int.Parse(_txtPort.Text)); }
                catch (Exception ex) { SetStatus("端口 " + _txtPort.Text + " 无法监听：" + ex.Message); }
            }
            // Runs after either branch, so the menu text and port box always follow the server's
            // actual state.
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
                // Scrolls to the newest line.
                _log.TopIndex = _log.Items.Count - 1;
                _log.EndUpdate();
            }
            S7ServerStats st = _server.Stats;
            _lblStats.Text = "请求 " + st.TotalRequests + "  读 " + st.ReadRequests + "  写 " + st.WriteRequests + "  错误 " + st.FailedRequests
                + "  收/发 " + st.BytesIn + "/" + st.BytesOut + " 字节  客户端 " + _server.ClientCount;
        }

        private void ShowChild(Form dialog)
        {
            // The dialog is disposed once its modal loop returns.
            using (dialog) dialog.ShowDialog(this);
        }
    }
}
