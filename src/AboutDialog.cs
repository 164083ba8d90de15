/*
 * Builds a fixed-size about dialog with two bordered white cards: a top card with the running
 * version, an update-check button, an author label and a link button, and a body card listing ten
 * numbered paragraphs. The constructor fills in the version, wires the handlers and runs
 * BuildDocument, which adds the number labels and repeats LayoutPass while the content overflows
 * and the font is above its floor. LayoutPass measures each text through TextHeight, places the
 * labels and grows the cards when needed. BuildDocument then stacks the body card, the close
 * button and the dialog height below the resized top card.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator {
    internal sealed class AboutDialog : Form {
        /// <summary>
        /// Reference fonts: LayoutPass gets its first fonts from these, and TextHeight compares
        /// against SmallNum's size, weight and family to choose its measuring path.
        /// </summary>
        static readonly Font SmallNum = new Font("Segoe UI", 8f, FontStyle.Bold);
        static readonly Font SmallBody = new Font("Segoe UI", 8f);
        /// <summary>
        /// Number labels in creation order, so index i pairs with Steps()[i]; LayoutPass relies on
        /// that pairing when sizing and placing them.
        /// </summary>
        readonly List<Label> _numLabels = new List<Label>();
        System.ComponentModel.IContainer components = null;
        Panel _cardTop;
        Label _lblVersionCaption;
        Label _lblVersion;
        Button _btnCheckUpdate;
        Panel _sep;
        Label _lblAboutName;
        Button _btnWebsite;
        Panel _cardBody;
        Label _lblBodyTitle;
        Label _aboutStep1;
        Label _aboutStep2;
        Label _aboutStep3;
        Label _aboutStep4;
        Label _aboutStep5;
        Label _aboutStep6;
        Label _aboutStep7;
        Label _aboutStep8;
        Label _aboutStep9;
        Label _aboutStep10;
        Button _btnClose;

        /// <summary>
        /// InitializeComponent must run first because every later call reads its fields, and the
        /// version text is set before BuildDocument so it is measured.
        /// </summary>
        public AboutDialog() { InitializeComponent(); _lblVersion.Text = Updater.CurrentVersion; BindEvents(); BuildDocument(); }

        void BuildDocument() {
            List<Label> steps = Steps();
            // Step labels start at x 64; LayoutPass stacks the rows by their measured height. Number
            // labels sit at x 18 with width 38, leaving 8px before the text.
            for (int i = 0; i < steps.Count; i++) steps[i].Location = new Point(64, 60 + i * 22);
            // Creates ten number labels, matching the ten entries of Steps(); Tag keeps the
            // integer that ClearNumLabels sorts by.
            for (int i = 1; i <= 10; i++) {
                Label num = new Label();
                num.AutoSize = false;
                num.Text = i + ".";
                num.Tag = i;
                num.ForeColor = Color.FromArgb(71, 85, 105);
                num.TextAlign = ContentAlignment.MiddleRight;
                _cardBody.Controls.Add(num);
                _numLabels.Add(num);
            }
            // Shrink the font one notch at a time, re-measuring after each pass,
            // until everything fits; minFont is the floor.
            Font body = SmallBody;
            Font numFont = SmallNum;
            const float minFont = 8f; // the smallest we allow.
            // A pass that reports overflow while the body font is above minFont yields a new pair
            // of fonts 0.5pt smaller, clamped at the floor, e.g. 9 → 8.5 → 8, after which the loop
            // stops even if overflow remains.
            while (LayoutPass(body, numFont) > 0 && body.Size > minFont) {
                body.Dispose();
                body = new Font(SmallBody.FontFamily, Math.Max(minFont, body.Size - 0.5f));
                numFont.Dispose();
                numFont = new Font(SmallNum.FontFamily, Math.Max(minFont, numFont.Size - 0.5f),
                                   FontStyle.Bold);
            }
            // The cards may have been resized: the body card, the close button and the dialog follow.
            _cardBody.Top = _cardTop.Bottom - 2;
            // The body card starts 2px above the top card's bottom edge, and the dialog's client
            // height ends 28px below the close button.
            _btnClose.Top = _cardBody.Bottom + 19;
            ClientSize = new Size(ClientSize.Width, _btnClose.Bottom + 28);
        }

        // One measurement/layout pass with the current fonts; returns how far the
        // content overflows its card (0 = everything fits).
        int LayoutPass(Font body, Font numFont) {
            const int panelGap = 8;
            const int padX = 16;
            // With the designer width of 489, innerW is 457 and stackW is (457 - 16) / 3 = 147, so
            // each column of the top card gets a third of the width after two 8px gaps.
            int innerW = Math.Max(0, _cardBody.ClientSize.Width - padX * 2);
            int stackW = (innerW - panelGap * 2) / 3;

            _lblVersionCaption.Font = _lblBodyTitle.Font = _aboutStep1.Font = _aboutStep2.Font
                = _aboutStep3.Font = _aboutStep4.Font = _aboutStep5.Font = _aboutStep6.Font
                = _aboutStep7.Font = _aboutStep8.Font = _aboutStep9.Font = _aboutStep10.Font = body;
            _lblVersion.Font = body;
            _lblAboutName.Font = _btnWebsite.Font = body;
            foreach (Label l in _numLabels) l.Font = numFont;

            // Taller of the two version labels.
            int verH = Math.Max(TextHeight(_lblVersionCaption.Text, body, stackW),
                                TextHeight(_lblVersion.Text, body, stackW));
            _lblVersionCaption.Size = new Size(stackW, verH);
            _lblVersion.Location = new Point(_lblVersionCaption.Left, _lblVersionCaption.Bottom + 4);

            _lblAboutName.Size = new Size(stackW, TextHeight(_lblAboutName.Text, body, stackW));
            // The button's text keeps clear of its Padding and of about 4px of border on each side.
            _btnWebsite.Size = new Size(stackW, TextHeight(_btnWebsite.Text, body, stackW - _btnWebsite.Padding.Horizontal - 8) + 8);
            // The author column starts 8px right of the separator; with the separator at 175 and
            // 2px wide, that is x 185.
            int authorX = _sep.Right + panelGap;
            _lblAboutName.Location = new Point(authorX, _lblVersionCaption.Top);
            _btnWebsite.Location = new Point(authorX, _lblAboutName.Bottom + 4);
            _btnCheckUpdate.Location = new Point(_lblVersion.Left, _lblVersion.Bottom + 4);

            // Numbered items: one uniform row height = the tallest label in the
            // column, so small numbers can't drift relative to taller text.
            List<Label> steps = Steps();
            int maxH = 0;
            for (int i = 0; i < steps.Count; i++)
                maxH = Math.Max(maxH, TextHeight(steps[i].Text, body, innerW - 46));
            for (int i = 0; i < steps.Count; i++) {
                steps[i].Size = new Size(innerW - 46, maxH);
                _numLabels[i].Size = new Size(38, maxH);
                _numLabels[i].Location = new Point(18, 48 + i * (maxH + 4));
            }

            // Vertically center the number badge with its own paragraph text.
            int badge = _numLabels[0].Height;
            int listTop = _lblBodyTitle.Bottom + 4;
            for (int i = 0; i < steps.Count; i++) {
                int paraTop = listTop + i * (maxH + 4);
                int textH = TextHeight(steps[i].Text, body, innerW - 46);
                // Because badge equals maxH, the offset (textH - badge) / 2 is zero for the
                // tallest paragraph and, e.g., (20 - 40) / 2 = -10 for a 20px one under a 40px row
                // height.
                _numLabels[i].Top = paraTop + (textH - badge) / 2;
                steps[i].Top = paraTop;
            }

            int versionsBottom = Math.Max(_btnCheckUpdate.Bottom, _btnWebsite.Bottom);
            // Ten rows of maxH plus 4px gaps, minus the trailing gap, measured from the top of the
            // list. At maxH 20 the rows span 236px. The header is in the top card, which moves the
            // body card rather than the list inside it.
            int stepsBottom = listTop + (maxH + 4) * steps.Count - 4;
            // Each card contributes only the amount by which it overflows; the top card also has
            // to keep 5px below the lower of its two buttons.
            int overflow = Math.Max(0, versionsBottom - _cardTop.Height + 5)
                         + Math.Max(0, stepsBottom - _cardBody.Height);
            if (overflow == 0) return 0;
            // Growing the cards to versionsBottom + 12 and stepsBottom + 5 makes both terms zero
            // on a following pass with unchanged measurements, since -7 and -5 clamp to 0.
            _cardTop.ClientSize = new Size(_cardBody.Width,
                                           versionsBottom + 7 + 5);
            _cardBody.ClientSize = new Size(_cardBody.Width, stepsBottom + 5);
            return overflow;
        }

        List<Label> Steps() {
            return new List<Label> { _aboutStep1, _aboutStep2, _aboutStep3, _aboutStep4, _aboutStep5,
                _aboutStep6, _aboutStep7, _aboutStep8, _aboutStep9, _aboutStep10 };
        }
        void ClearNumLabels() {
            for (int i = 0; i < _numLabels.Count; i++) _cardBody.Controls.Remove(_numLabels[i]);
            // Sorting by the integer in Tag re-adds the labels to the card in numeric order, 1
            // before 10, which a string comparison would not give.
            _numLabels.Sort((a, b) => int.Parse(a.Tag.ToString()) - int.Parse(b.Tag.ToString()));
            for (int i = 0; i < _numLabels.Count; i++) _cardBody.Controls.Add(_numLabels[i]);
        }

        // Exact wrapped height of `text` at `width`.
        static int TextHeight(string text, Font font, int width) {
            Graphics g = Graphics.FromHwnd(IntPtr.Zero);
            int h = 0;
            try {
                // Number-sized bold text is measured on one line with GDI+ MeasureString; all
                // other text is wrapped by TextRenderer within the width and an unbounded height,
                // without padding.
                if (font.Size == SmallNum.Size && font.Bold == SmallNum.Bold && font.FontFamily.Name == SmallNum.FontFamily.Name)
                    h = (int)Math.Ceiling(g.MeasureString(text, font, width,
                        new StringFormat(StringFormatFlags.NoWrap)).Height);
                else
                    h = TextRenderer.MeasureText(g, text, font, new Size(width, int.MaxValue),
                        TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
            } finally { g.Dispose(); }
            // The screen Graphics object is released in the finally block even when a measurement
            // throws.
            return h;
        }

        void BindEvents() {
            _cardTop.Paint += Card_Paint;
            _cardBody.Paint += Card_Paint;
            _btnClose.Click += delegate { this.DialogResult = DialogResult.OK; this.Close(); };
            _btnWebsite.Click += BtnWebsite_Click;
            _btnCheckUpdate.Click += BtnCheckUpdate_Click;
        }

        void Card_Paint(object sender, PaintEventArgs e) {
            Control card = (Control)sender;
            Rectangle r = card.ClientRectangle;
            using (Pen p = new Pen(Color.FromArgb(227, 231, 238)))
                e.Graphics.DrawRectangle(p, 0, 0, r.Width - 1, r.Height - 1);
        }

        void BtnCheckUpdate_Click(object sender, EventArgs e) {
            // The button stays disabled until the check returns or throws, since the finally block
            // re-enables it in both cases.
            _btnCheckUpdate.Enabled = false;
            try {
                var result = UpdateChecker.Run(delegate { return Updater.Check(); });
                if (result.IsSuccess) {
                    UpdateChecker.UpdateCheckResult r = result.Value;
                    // On success the version label shows the latest version, and a message box
                    // appears only when the result carries a message.
                    _lblVersion.Text = r.LatestVersion;
                    if (r.Message != null) MessageBox.Show(this, r.Message, Updater.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                } else {
                    MessageBox.Show(this, result.Error, Updater.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            } finally { _btnCheckUpdate.Enabled = true; }
        }

        void BtnWebsite_Click(object sender, EventArgs e) {
            // The button's own text is passed to Process.Start, and any exception is swallowed so
            // a click never escapes the handler.
            try { Process.Start(_btnWebsite.Text); } catch { }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Designer layout: most labels and buttons start at a 150x30 placeholder size, and
        /// LayoutPass replaces their sizes, positions and fonts; AutoScaleDimensions of 120 with
        /// Dpi mode scales the form from a 120-dpi baseline.
        /// </summary>
        void InitializeComponent() {
            this._cardTop = new System.Windows.Forms.Panel();
            this._lblVersionCaption = new System.Windows.Forms.Label();
            this._lblVersion = new System.Windows.Forms.Label();
            this._btnCheckUpdate = new System.Windows.Forms.Button();
            this._sep = new System.Windows.Forms.Panel();
            this._lblAboutName = new System.Windows.Forms.Label();
            this._btnWebsite = new System.Windows.Forms.Button();
            this._cardBody = new System.Windows.Forms.Panel();
            this._lblBodyTitle = new System.Windows.Forms.Label();
            this._aboutStep1 = new System.Windows.Forms.Label();
            this._aboutStep2 = new System.Windows.Forms.Label();
            this._aboutStep3 = new System.Windows.Forms.Label();
            this._aboutStep4 = new System.Windows.Forms.Label();
            this._aboutStep5 = new System.Windows.Forms.Label();
            this._aboutStep6 = new System.Windows.Forms.Label();
            this._aboutStep7 = new System.Windows.Forms.Label();
            this._aboutStep8 = new System.Windows.Forms.Label();
            this._aboutStep9 = new System.Windows.Forms.Label();
            this._aboutStep10 = new System.Windows.Forms.Label();
            this._btnClose = new System.Windows.Forms.Button();
            this._cardTop.SuspendLayout();
            this._cardBody.SuspendLayout();
            this.SuspendLayout();
            // 
            // _cardTop
            // 
            this._cardTop.BackColor = System.Drawing.Color.White;
            this._cardTop.Controls.Add(this._lblVersionCaption);
            this._cardTop.Controls.Add(this._lblVersion);
            this._cardTop.Controls.Add(this._btnCheckUpdate);
            this._cardTop.Controls.Add(this._sep);
            this._cardTop.Controls.Add(this._lblAboutName);
            this._cardTop.Controls.Add(this._btnWebsite);
            this._cardTop.Location = new System.Drawing.Point(38, 24);
            this._cardTop.Name = "_cardTop";
            this._cardTop.Size = new System.Drawing.Size(489, 138);
            this._cardTop.TabIndex = 0;
            // 
            // _lblVersionCaption
            // 
            this._lblVersionCaption.AutoSize = false;
            this._lblVersionCaption.Cursor = System.Windows.Forms.Cursors.Default;
            this._lblVersionCaption.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._lblVersionCaption.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._lblVersionCaption.Location = new System.Drawing.Point(15, 15);
            this._lblVersionCaption.Name = "_lblVersionCaption";
            this._lblVersionCaption.Size = new System.Drawing.Size(150, 30);
            this._lblVersionCaption.TabIndex = 0;
            this._lblVersionCaption.Text = "当前运行版本";
            // 
            // _lblVersion
            // 
            this._lblVersion.AutoSize = false;
            this._lblVersion.Cursor = System.Windows.Forms.Cursors.Default;
            this._lblVersion.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._lblVersion.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._lblVersion.Location = new System.Drawing.Point(15, 98);
            this._lblVersion.Name = "_lblVersion";
            this._lblVersion.Size = new System.Drawing.Size(150, 30);
            this._lblVersion.TabIndex = 0;
            this._lblVersion.Text = "服务状态";
            // 
            // _btnCheckUpdate
            // 
            this._btnCheckUpdate.AutoSize = false;
            this._btnCheckUpdate.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._btnCheckUpdate.BackColor = Ui.Primary;
            this._btnCheckUpdate.Cursor = System.Windows.Forms.Cursors.Default;
            this._btnCheckUpdate.FlatAppearance.BorderSize = 0;
            this._btnCheckUpdate.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this._btnCheckUpdate.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._btnCheckUpdate.ForeColor = System.Drawing.Color.White;
            this._btnCheckUpdate.Location = new System.Drawing.Point(15, 97);
            this._btnCheckUpdate.Name = "_btnCheckUpdate";
            this._btnCheckUpdate.Padding = new System.Windows.Forms.Padding(0, 0, 7, 0);
            this._btnCheckUpdate.Size = new System.Drawing.Size(150, 30);
            this._btnCheckUpdate.TabIndex = 0;
            this._btnCheckUpdate.Text = "检查更新";
            this._btnCheckUpdate.UseVisualStyleBackColor = false;
            // 
            // _sep
            // 
            this._sep.BackColor = System.Drawing.Color.FromArgb(229, 232, 237);
            this._sep.Location = new System.Drawing.Point(175, 90);
            this._sep.Name = "_sep";
            this._sep.Size = new System.Drawing.Size(2, 22);
            this._sep.TabIndex = 1;
            // 
            // _lblAboutName
            // 
            this._lblAboutName.AutoSize = false;
            this._lblAboutName.Cursor = System.Windows.Forms.Cursors.Default;
            this._lblAboutName.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._lblAboutName.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._lblAboutName.Location = new System.Drawing.Point(184, 97);
            this._lblAboutName.Name = "_lblAboutName";
            this._lblAboutName.Size = new System.Drawing.Size(150, 30);
            this._lblAboutName.TabIndex = 0;
            this._lblAboutName.Text = "作者";
            // 
            // _btnWebsite
            // 
            this._btnWebsite.AutoSize = false;
            this._btnWebsite.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._btnWebsite.BackColor = Ui.Primary;
            this._btnWebsite.Cursor = System.Windows.Forms.Cursors.Default;
            this._btnWebsite.FlatAppearance.BorderSize = 0;
            this._btnWebsite.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this._btnWebsite.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._btnWebsite.ForeColor = System.Drawing.Color.White;
            this._btnWebsite.Location = new System.Drawing.Point(184, 97);
            this._btnWebsite.Name = "_btnWebsite";
            this._btnWebsite.Padding = new System.Windows.Forms.Padding(0, 0, 7, 0);
            this._btnWebsite.Size = new System.Drawing.Size(150, 30);
            this._btnWebsite.TabIndex = 0;
            this._btnWebsite.Text = "https://www.plcsim.example/";
            this._btnWebsite.UseVisualStyleBackColor = false;
            // 
            // _cardBody
            // 
            this._cardBody.BackColor = System.Drawing.Color.White;
            this._cardBody.Controls.Add(this._lblBodyTitle);
            this._cardBody.Controls.Add(this._aboutStep1);
            this._cardBody.Controls.Add(this._aboutStep2);
            this._cardBody.Controls.Add(this._aboutStep3);
            this._cardBody.Controls.Add(this._aboutStep4);
            this._cardBody.Controls.Add(this._aboutStep5);
            this._cardBody.Controls.Add(this._aboutStep6);
            this._cardBody.Controls.Add(this._aboutStep7);
            this._cardBody.Controls.Add(this._aboutStep8);
            this._cardBody.Controls.Add(this._aboutStep9);
            this._cardBody.Controls.Add(this._aboutStep10);
            this._cardBody.Location = new System.Drawing.Point(38, 160);
            this._cardBody.Name = "_cardBody";
            this._cardBody.Size = new System.Drawing.Size(489, 295);
            this._cardBody.TabIndex = 1;
            // 
            // _lblBodyTitle
            // 
            this._lblBodyTitle.AutoSize = false;
            this._lblBodyTitle.Cursor = System.Windows.Forms.Cursors.Default;
            this._lblBodyTitle.Font = new System.Drawing.Font("微软雅黑", 11F, System.Drawing.FontStyle.Bold);
            this._lblBodyTitle.ForeColor = System.Drawing.Color.FromArgb(16, 24, 40);
            this._lblBodyTitle.Location = new System.Drawing.Point(15, 12);
            this._lblBodyTitle.Name = "_lblBodyTitle";
            this._lblBodyTitle.Size = new System.Drawing.Size(150, 30);
            this._lblBodyTitle.TabIndex = 0;
            this._lblBodyTitle.Text = "本仿真器解决哪些痛点?";
            // 
            // _aboutStep1
            // 
            this._aboutStep1.AutoSize = false;
            this._aboutStep1.Cursor = System.Windows.Forms.Cursors.Default;
            this._aboutStep1.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._aboutStep1.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._aboutStep1.Location = new System.Drawing.Point(18, 65);
            this._aboutStep1.Name = "_aboutStep1";
            this._aboutStep1.Size = new System.Drawing.Size(150, 30);
            this._aboutStep1.TabIndex = 0;
            this._aboutStep1.Text = "开箱即用, 省去需要外部程序建立PLC仿真设备!";
            // 
            // _aboutStep2
            // 
            this._aboutStep2.AutoSize = false;
            this._aboutStep2.Cursor = System.Windows.Forms.Cursors.Default;
            this._aboutStep2.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._aboutStep2.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._aboutStep2.Location = new System.Drawing.Point(18, 65);
            this._aboutStep2.Name = "_aboutStep2";
            this._aboutStep2.Size = new System.Drawing.Size(150, 30);
            this._aboutStep2.TabIndex = 0;
            this._aboutStep2.Text = "一键启动免去打开一堆OPC二次开发应用来启动软件的e时代繁琐是方法!";
            // 
            // _aboutStep3
            // 
            this._aboutStep3.AutoSize = false;
            this._aboutStep3.Cursor = System.Windows.Forms.Cursors.Default;
            this._aboutStep3.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._aboutStep3.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._aboutStep3.Location = new System.Drawing.Point(18, 65);
            this._aboutStep3.Name = "_aboutStep3";
            this._aboutStep3.Size = new System.Drawing.Size(150, 30);
            this._aboutStep3.TabIndex = 0;
            this._aboutStep3.Text = "我们的用户群体是PLC的LD编程人员, 自动化进出行业小白偏些多啊, 来来来老铁门~";
            // 
            // _aboutStep4
            // 
            this._aboutStep4.AutoSize = false;
            this._aboutStep4.Cursor = System.Windows.Forms.Cursors.Default;
            this._aboutStep4.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._aboutStep4.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._aboutStep4.Location = new System.Drawing.Point(18, 65);
            this._aboutStep4.Name = "_aboutStep4";
            this._aboutStep4.Size = new System.Drawing.Size(150, 30);
            this._aboutStep4.TabIndex = 0;
            this._aboutStep4.Text = "考虑到启动IP重启机器等繁琐操作, 给新手们造成感到信息差, 也由于这个问题频频发生, 遂写做本仿";
            // 
            // _aboutStep5
            // 
            this._aboutStep5.AutoSize = false;
            this._aboutStep5.Cursor = System.Windows.Forms.Cursors.Default;
            this._aboutStep5.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._aboutStep5.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._aboutStep5.Location = new System.Drawing.Point(18, 65);
            this._aboutStep5.Name = "_aboutStep5";
            this._aboutStep5.Size = new System.Drawing.Size(150, 30);
            this._aboutStep5.TabIndex = 0;
            this._aboutStep5.Text = "方便省事省心, 无论猛男新女小白等用户, 一觉醒我在这个软件界面可以免去繁琐操作啦. 真香! 第二";
            // 
            // _aboutStep6
            // 
            this._aboutStep6.AutoSize = false;
            this._aboutStep6.Cursor = System.Windows.Forms.Cursors.Default;
            this._aboutStep6.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._aboutStep6.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._aboutStep6.Location = new System.Drawing.Point(18, 65);
            this._aboutStep6.Name = "_aboutStep6";
            this._aboutStep6.Size = new System.Drawing.Size(150, 30);
            this._aboutStep6.TabIndex = 0;
            this._aboutStep6.Text = "个原因就是之前的PLC OPC, 编程后, 还有繁琐的OPC设备数据流传输到二次开发应用的工作.";
            // 
            // _aboutStep7
            // 
            this._aboutStep7.AutoSize = false;
            this._aboutStep7.Cursor = System.Windows.Forms.Cursors.Default;
            this._aboutStep7.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._aboutStep7.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._aboutStep7.Location = new System.Drawing.Point(18, 65);
            this._aboutStep7.Name = "_aboutStep7";
            this._aboutStep7.Size = new System.Drawing.Size(150, 30);
            this._aboutStep7.TabIndex = 0;
            this._aboutStep7.Text = "不也是就是要把PLC当前运行代码情况展现在可视化界面给外人看看出快点儿卡, 结果, 客户甚至其";
            // 
            // _aboutStep8
            // 
            this._aboutStep8.AutoSize = false;
            this._aboutStep8.Cursor = System.Windows.Forms.Cursors.Default;
            this._aboutStep8.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._aboutStep8.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._aboutStep8.Location = new System.Drawing.Point(18, 65);
            this._aboutStep8.Name = "_aboutStep8";
            this._aboutStep8.Size = new System.Drawing.Size(150, 30);
            this._aboutStep8.TabIndex = 0;
            this._aboutStep8.Text = "仿真设备数据解决这个问题, 拒绝弯弯绕绕, TCP-IP网线直连直通连过去, 我在PLC源代码里是是面是";
            // 
            // _aboutStep9
            // 
            this._aboutStep9.AutoSize = false;
            this._aboutStep9.Cursor = System.Windows.Forms.Cursors.Default;
            this._aboutStep9.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._aboutStep9.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._aboutStep9.Location = new System.Drawing.Point(18, 65);
            this._aboutStep9.Name = "_aboutStep9";
            this._aboutStep9.Size = new System.Drawing.Size(150, 30);
            this._aboutStep9.TabIndex = 0;
            this._aboutStep9.Text = "申明了M10000这样的数字地址, 并都存有数据. 修改上位机数据, M10000就有对应的数据出现!";
            // 
            // _aboutStep10
            // 
            this._aboutStep10.AutoSize = false;
            this._aboutStep10.Cursor = System.Windows.Forms.Cursors.Default;
            this._aboutStep10.Font = new System.Drawing.Font("微软雅黑", 11F);
            this._aboutStep10.ForeColor = System.Drawing.Color.FromArgb(71, 85, 105);
            this._aboutStep10.Location = new System.Drawing.Point(18, 65);
            this._aboutStep10.Name = "_aboutStep10";
            this._aboutStep10.Size = new System.Drawing.Size(150, 30);
            this._aboutStep10.TabIndex = 0;
            this._aboutStep10.Text = "WOW! 不怕客户新领导看啦猛来一把通讯啥的, 大批量的数据, RJ45没意见, 佬子直连发到对方程序.";
            // 
            // _btnClose
            // 
            this._btnClose.Cursor = System.Windows.Forms.Cursors.Default;
            this._btnClose.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(203, 213, 225);
            this._btnClose.FlatAppearance.BorderSize = 1;
            this._btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnClose.Font = new System.Drawing.Font("微软雅黑", 11F, System.Drawing.FontStyle.Bold);
            this._btnClose.ForeColor = System.Drawing.Color.FromArgb(50, 63, 81);
            this._btnClose.Location = new System.Drawing.Point(38, 474);
            this._btnClose.Name = "_btnClose";
            this._btnClose.Size = new System.Drawing.Size(489, 41);
            this._btnClose.TabIndex = 3;
            this._btnClose.Text = "\u2757 \u200b\u200b收藏且关注作者哦, 微信号同版本号(13800000000)";
            this._btnClose.UseVisualStyleBackColor = true;
            // 
            // AboutDialog
            // 
            this.AcceptButton = this._btnClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(566, 543);
            this.Controls.Add(this._btnClose);
            this.Controls.Add(this._cardTop);
            this.Controls.Add(this._cardBody);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "关于LANRILIA";
            this._cardTop.ResumeLayout(false);
            this._cardBody.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
