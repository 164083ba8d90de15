using System;
using System.Drawing;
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
        private readonly PlcMemory _memory = new PlcMemory();
        private readonly Timer _uiTimer = new Timer();
        private readonly RuleEditorControl _rules = new RuleEditorControl { Dock = DockStyle.Left, Width = 720 };
        private readonly SimEngine _engine;
        private readonly ScanScheduler _scheduler;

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

            Controls.Add(_work);
            Controls.Add(_statusBar);
            Controls.Add(_menu);
            MainMenuStrip = _menu;
            FormClosed += (s, e) => _config.Save(AppConfig.DefaultPath);

            // 仿真规则：面板编辑规则，ScanScheduler 周期驱动 SimEngine 写入 _memory
            _engine = new SimEngine(_memory, () => _config.UseS7StringHeader);
            _scheduler = new ScanScheduler(_engine);
            _rules.WatchSource = () => _config.WatchItems;
            _rules.SetRules(_config.Rules);
            _engine.SetRules(_config.Rules);
            _rules.RulesChanged += () => _engine.SetRules(_config.Rules = _rules.GetRules());
            _rules.ToggleEngine += () => { _scheduler.SetEngineEnabled(!_engine.IsRunning); _rules.SetEngineState(_engine.IsRunning); };
            _rules.Status += SetStatus;
            _work.Controls.Add(new Splitter { Dock = DockStyle.Left });
            _work.Controls.Add(_rules);
            _uiTimer.Interval = _config.RefreshIntervalMs;
            _uiTimer.Tick += (s, e) => _rules.RefreshRuntime();
            _uiTimer.Start();
            FormClosed += (s, e) => { _uiTimer.Stop(); _scheduler.Dispose(); _engine.Dispose(); };
        }

        /// <summary>状态栏左侧的提示文本；面板的 Status 事件都接到这里。</summary>
        internal void SetStatus(string text)
        {
            _lblStatus.Text = text ?? "";
        }

        private void ShowChild(Form dialog)
        {
            using (dialog) dialog.ShowDialog(this);
        }
    }
}
