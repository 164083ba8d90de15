/*
 * Builds a fixed-size help form with a title, a subtitle, two side-by-side cards of step labels
 * and a Close button. The constructor creates the controls, then fills in their text, then sizes
 * each label to its wrapped text. That order matters because the layout measures text that must
 * already be set. Step labels are found by a name prefix and a numeric suffix, so a card's step
 * order comes from the names, not from the order the labels were added. Each card paints its own
 * dark fill and a brass top rule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// Quick-start help shown from the Help menu.
    /// </summary>
    internal sealed class QuickStartDialog : Form
    {
        // Shared text fonts. The two step cards reuse the same pair.
        private static readonly Font SmallBold;
        private static readonly Font TinyBody;

        /// <summary>
        /// Runs once for the type, so every instance shares these two fonts. Dispose does not
        /// release them.
        /// </summary>
        static QuickStartDialog()
        {
            TinyBody = new Font("Segoe UI", 8f);
            SmallBold = new Font("Segoe UI", 8f, FontStyle.Bold);
        }

        private readonly List<Label> _numLabels = new List<Label>();

        private IContainer components;
        private Label _lblTitle;
        private Label _lblSub;
        private Panel _cardOpen;
        private Label _lblOpenTitle;
        /// <summary>
        /// Each step label's Name is set to match its field name, and StepsOf relies on that name
        /// to find and order it.
        /// </summary>
        private Label _openStep1;
        private Label _openStep2;
        private Label _openStep3;
        private Label _openStep4;
        private Panel _cardRun;
        private Label _lblRunTitle;
        private Label _runStep1;
        private Label _runStep2;
        private Label _runStep3;
        private Label _runStep4;
        private Label _runStep5;
        private Label _runStep6;
        private Button _btnClose;

        public QuickStartDialog()
        {
            this.InitializeComponent();
            this.BuildDocument();
            // Only the height changes: LayoutPass lays out at the current client width and returns
            // the total height down to the padding below the Close button.
            this.ClientSize = new Size(this.ClientSize.Width, this.LayoutPass(this.ClientSize.Width, TinyBody, SmallBold));
            // This is set after layout. The labels already hold the fonts LayoutPass gave them.
            this.Font = Ui.Normal;
        }

        // ---- card surface -------------------------------------------------
        //
        // Each panel is a flat slab with a brass rule along its top edge.

        private void Card_Paint(object sender, PaintEventArgs e)
        {
            var card = (Panel)sender;
            // The fill reaches one pixel past each edge so the whole panel surface is covered.
            using (var fill = new SolidBrush(Color.FromArgb(38, 32, 34)))
                e.Graphics.FillRectangle(fill, -1, -1, card.Width + 2, card.Height + 2);
            using (var brass = new Pen(Color.FromArgb(196, 156, 72), 2f))
            {
                // The 2 px pen is centred on row 1, so the rule covers the top two rows of the
                // card.
                e.Graphics.DrawLine(brass, 0, 1, card.Width, 1);
            }
        }

        private void BuildDocument()
        {
            ClearNumLabels();

            // Runs of U+3000 ideographic spaces pad the card titles. LayoutPass does not resize
            // the card titles, so this text stays inside the designer's 258 x 30 box.
            _lblOpenTitle.Text = "Open an S7-PDU"
                              + "\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000"
                              + "\u3000\u3000\u3000\u3000"
                              + "Set up and run your first S7 data emulator";
            _openStep1.Text = "Download S7-PDU from the ralderen CSDN store (the Siemens S7 emulator).";
            _openStep2.Text = "Extract the S7-PDU archive to any directory.";
            _openStep3.Text = "Copy \u201c信必达PDU.pro\u201d and \u201cxbd.S7Simulator.exe\u201d into the extracted folder.";
            _openStep4.Text = "Launch \u201cxbd.S7Simulator.exe\u201d and it loads 信必达PDU.pro by default - open another .pro to switch your data emulator.";
            _lblRunTitle.Text = "Run the S7-PDU";
            _runStep1.Text = "Enter your registration code and click Register to unlock.";
            _runStep2.Text = "Click Start to run the data emulator.";
            _runStep3.Text = "Click Run-All (Connect) to turn on the background data service.";
            _runStep4.Text = "Enter your client credentials (username / password) for the WorkAgent processes.";
            _runStep5.Text = "Have IP access, Rack and Slot on hand for your TIA Portal project connection.";
            _runStep6.Text = "Now your S7-PDU data emulator is up and running.";

            _cardOpen.Text = "Open an S7-PDU card" + "\u3000\u3000\u3000\u3000\u3000\u3000" + "\u3000\u3000"
                          + "Run an S7-PDU card" + "\u3000\u3000" + "1031EFD"
                          + "telemetry sampling of two operator panels";
            _cardRun.Text = "Run an S7-PDU card"
                         + "\u3000\u3000\u3000\u3000\u3000" + "Run an S7-PDU card";
        }

        // Lays the two step cards out side by side, each as tall as the taller stack of steps
        // measured at the card's width, with the Close button centred below them.
        private int LayoutPass(int width, Font body, Font bold)
        {
            // Only labels named with the prefix plus a number take part in the layout. The card
            // title is not included.
            var openSteps = StepsOf(_cardOpen, "_openStep");
            var runSteps = StepsOf(_cardRun, "_runStep");

            const int padding = 12;              // shared card inset
            const int halfGap = 10;              // breathing room between cards
            // At width 548 this is (548 - 24 - 10) / 2 = 257 px for each card; its steps keep the
            // inset on both sides.
            int cardWidth = (width - (padding * 2) - halfGap) / 2;
            // With a 257 px card, each step label is 257 - 24 = 233 px wide.
            int stepWidth = cardWidth - padding * 2;

            // Each label is sized with the font it is given, so its height fits its wrapped text.
            _lblTitle.Font = bold;
            _lblTitle.Size = new Size(width, MeasureText(_lblTitle.Text, bold, width));
            // The subtitle always uses TinyBody, whatever fonts the caller passes in.
            _lblSub.Font = TinyBody;
            _lblSub.Size = new Size(width, MeasureText(_lblSub.Text, TinyBody, width));
            foreach (Label l in openSteps) { l.Font = body; l.Size = new Size(stepWidth, MeasureText(l.Text, body, stepWidth)); }
            foreach (Label l in runSteps) { l.Font = body; l.Size = new Size(stepWidth, MeasureText(l.Text, body, stepWidth)); }

            // Steps start below the card title and stack with a 14px gap; both cards take the
            // height of the taller stack.
            int y = 44;
            foreach (Label l in openSteps) { l.Location = new Point(padding, y); y += l.Height + 14; }
            // The gap after the last step becomes the card's bottom margin. For example, four 15
            // px steps give 44 + 4 × 29 = 160.
            int cardHeight = y;
            y = 44;
            foreach (Label l in runSteps) { l.Location = new Point(padding, y); y += l.Height + 14; }
            cardHeight = Math.Max(cardHeight, y);

            _cardOpen.Location = new Point(padding, 44);
            _cardOpen.Size = new Size(cardWidth, cardHeight);
            // The second card starts one card width plus the gap to the right of the first.
            _cardRun.Location = new Point(padding + cardWidth + halfGap, 44);
            _cardRun.Size = new Size(cardWidth, cardHeight);

            // Centred horizontally below the cards. A 100 px button at width 548 lands at x = 224.
            int h = 44 + cardHeight + padding;
            _btnClose.Location = new Point((width - _btnClose.Width) / 2, h);
            // For example, with a card height of 160, h = 44 + 160 + 12 = 216, and the returned
            // height is 216 + 24 + 12 = 252.
            return h + _btnClose.Height + padding;
        }

        // Step labels of a card, ordered by their number.
        private static List<Label> StepsOf(Panel card, string prefix)
        {
            var labels = new List<Label>();
            foreach (Label l in card.Controls)
            {
                // A name that starts with the prefix but has no numeric tail, such as
                // "_openStepX", gets -1 from StepNo and is left out.
                if (!l.Name.StartsWith(prefix)) continue;
                if (StepNo(l.Name, prefix) >= 0) labels.Add(l);
            }
            // Sorting by number rather than by name keeps "_runStep10" after "_runStep9", where
            // plain string order would put it after "_runStep1".
            labels.Sort((a, b) => StepNo(a.Name, prefix).CompareTo(StepNo(b.Name, prefix)));
            return labels;
        }

        private static int StepNo(string name, string prefix)
        {
            // The caller has already checked StartsWith, so the tail is whatever follows the
            // prefix.
            string tail = name.Substring(prefix.Length);
            int n;
            return int.TryParse(tail, out n) ? n : -1;
        }

        private void ClearNumLabels()
        {
            // Only the open card's control list is searched before the list is emptied.
            foreach (Label l in _numLabels) _cardOpen.Controls.Remove(l);
            _numLabels.Clear();
        }

        private static int MeasureText(string text, Font font, int width)
        {
            const TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
            // The width cap makes WordBreak wrap the text, while the unbounded height leaves room
            // for any number of lines. Only the resulting height is returned.
            return TextRenderer.MeasureText(text.Replace("\n", "\n "), font,
                new Size(width, int.MaxValue), flags).Height;
        }

        // ---- clean-up -----------------------------------------------------

        protected override void Dispose(bool disposing)
        {
            // The container is created in InitializeComponent, so the null check covers a form
            // disposed before that ran.
            if (disposing && components != null) components.Dispose();
            // The two card titles have fonts of their own, which a label does not dispose.
            if (disposing) { _lblOpenTitle.Font.Dispose(); _lblRunTitle.Font.Dispose(); }
            // The base call runs last, after the card title fonts have been released.
            base.Dispose(disposing);
        }

        // ---- designer layout ----------------------------------------------
        private void InitializeComponent()
        {
            this.components = new Container();
            this.Text = "Quick Start";
            this.Size = new Size(548, 360);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(22, 19, 21);
            this.ForeColor = Color.FromArgb(232, 224, 210);
            this.Font = Ui.Normal;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;

            _lblTitle = new Label
            {
                Location = new Point(12, 2),
                Size = new Size(524, 20),
                ForeColor = Color.FromArgb(232, 224, 210),
                Font = Ui.Normal
            };
            this.Controls.Add(_lblTitle);

            _lblSub = new Label
            {
                Location = new Point(12, 24),
                Size = new Size(524, 14),
                ForeColor = Color.FromArgb(168, 156, 146),
                Font = Ui.Small
            };
            this.Controls.Add(_lblSub);

            _cardOpen = new Panel
            {
                Location = new Point(12, 44),
                Size = new Size(258, 160),
                BackColor = Color.FromArgb(38, 32, 34)
            };
            _cardOpen.Paint += this.Card_Paint;
            this.Controls.Add(_cardOpen);

            _lblOpenTitle = new Label
            {
                Location = new Point(0, 0),
                Size = new Size(258, 30),
                ForeColor = Color.FromArgb(232, 224, 210),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            _cardOpen.Controls.Add(_lblOpenTitle);

            _openStep1 = new Label { Name = "_openStep1", Location = new Point(12, 44), Size = new Size(228, 12), ForeColor = Color.FromArgb(232, 224, 210), Font = Ui.Small };
            _openStep2 = new Label { Name = "_openStep2", Location = new Point(12, 68), Size = new Size(228, 12), ForeColor = Color.FromArgb(232, 224, 210), Font = Ui.Small };
            _openStep3 = new Label { Name = "_openStep3", Location = new Point(12, 92), Size = new Size(228, 12), ForeColor = Color.FromArgb(232, 224, 210), Font = Ui.Small };
            _openStep4 = new Label { Name = "_openStep4", Location = new Point(12, 116), Size = new Size(228, 12), ForeColor = Color.FromArgb(232, 224, 210), Font = Ui.Small };
            _cardOpen.Controls.Add(_openStep1);
            _cardOpen.Controls.Add(_openStep2);
            _cardOpen.Controls.Add(_openStep3);
            _cardOpen.Controls.Add(_openStep4);

            _cardRun = new Panel
            {
                Location = new Point(278, 44),
                Size = new Size(258, 160),
                BackColor = Color.FromArgb(38, 32, 34)
            };
            _cardRun.Paint += this.Card_Paint;
            this.Controls.Add(_cardRun);

            _lblRunTitle = new Label
            {
                Location = new Point(0, 0),
                Size = new Size(258, 30),
                ForeColor = Color.FromArgb(232, 224, 210),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            _cardRun.Controls.Add(_lblRunTitle);

            _runStep1 = new Label { Name = "_runStep1", Location = new Point(12, 44), Size = new Size(228, 12), ForeColor = Color.FromArgb(232, 224, 210), Font = Ui.Small };
            _runStep2 = new Label { Name = "_runStep2", Location = new Point(12, 68), Size = new Size(228, 12), ForeColor = Color.FromArgb(232, 224, 210), Font = Ui.Small };
            _runStep3 = new Label { Name = "_runStep3", Location = new Point(12, 92), Size = new Size(228, 12), ForeColor = Color.FromArgb(232, 224, 210), Font = Ui.Small };
            _runStep4 = new Label { Name = "_runStep4", Location = new Point(12, 116), Size = new Size(228, 12), ForeColor = Color.FromArgb(232, 224, 210), Font = Ui.Small };
            _runStep5 = new Label { Name = "_runStep5", Location = new Point(12, 140), Size = new Size(228, 12), ForeColor = Color.FromArgb(232, 224, 210), Font = Ui.Small };
            _runStep6 = new Label { Name = "_runStep6", Location = new Point(12, 164), Size = new Size(228, 12), ForeColor = Color.FromArgb(232, 224, 210), Font = Ui.Small };
            _cardRun.Controls.Add(_runStep1);
            _cardRun.Controls.Add(_runStep2);
            _cardRun.Controls.Add(_runStep3);
            _cardRun.Controls.Add(_runStep4);
            _cardRun.Controls.Add(_runStep5);
            _cardRun.Controls.Add(_runStep6);

            _btnClose = new Button
            {
                Text = "Close",
                Size = new Size(100, 24),
                BackColor = Color.FromArgb(66, 58, 61),
                ForeColor = Color.FromArgb(232, 224, 210),
                Font = Ui.Normal
            };
            _btnClose.FlatAppearance.BorderColor = Color.FromArgb(26, 22, 24);
            _btnClose.FlatAppearance.BorderSize = 1;
            _btnClose.Click += (s, e) => this.Close();
            this.Controls.Add(_btnClose);

            this.CancelButton = _btnClose;
        }
    }
}
