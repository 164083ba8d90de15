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

        public FrmMain()
        {
            Text = "S7 Simulator";
            Font = Ui.Normal;
            ClientSize = new Size(1200, 760);
            StartPosition = FormStartPosition.CenterScreen;

            _mnuHelp.DropDownItems.Add("快速入门(&Q)", null, (s, e) => ShowChild(new QuickStartDialog()));
            _mnuHelp.DropDownItems.Add("联系方式(&C)", null, (s, e) => ShowChild(new ContactDialog()));
            _mnuHelp.DropDownItems.Add("关于(&A)", null, (s, e) => { var d = new AboutDialog(); d.Location = new Point(Left + (Width - d.Width) / 2, Top + (Height - d.Height) / 2); ShowChild(d); });
            _menu.Items.Add(_mnuHelp);
            _statusBar.Items.Add(_lblStatus);

            Controls.Add(_work);
            Controls.Add(_statusBar);
            Controls.Add(_menu);
            MainMenuStrip = _menu;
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
