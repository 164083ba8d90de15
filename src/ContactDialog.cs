/*
 * Shows a fixed dialog with a title, a subtitle, a white card listing three contact lines, and
 * copy and close buttons. The constructor builds the controls and then calls BuildDocument.
 * BuildDocument sizes each contact line to its wrapped text, stacks the lines, grows the card to
 * fit them, moves both buttons below the card and sets the form height. Lines gives the contact
 * labels in order of their Name, so the layout and the clipboard text follow the same order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>联系方式弹窗：卡片内逐行列出联系方式，可一键复制到剪贴板。</summary>
    internal sealed class ContactDialog : Form
    {
        private System.ComponentModel.IContainer components;
        private Label _lblTitle;
        private Label _lblSub;
        private Panel _card;
        private Label _lblHead;
        private Label _contact1;
        private Label _contact2;
        private Label _contact3;
        private Button _btnCopy;
        private Button _btnClose;

        public ContactDialog()
        {
            InitializeComponent();
            // BuildDocument must run after InitializeComponent, because it reads the card width
            // and the head label position set there.
            BuildDocument();
        }

        private void Card_Paint(object sender, PaintEventArgs e)
        {
            Rectangle r = _card.ClientRectangle;
            using (var pen = new Pen(Color.FromArgb(220, 220, 215)))
            {
                // One pixel is taken off each size so the right and bottom edges of the border
                // fall inside the client area instead of one pixel outside it.
                e.Graphics.DrawRectangle(pen, 0, 0, r.Width - 1, r.Height - 1);
            }
        }

        private void BuildDocument()
        {
            int x = 16;
            int y = _lblHead.Bottom + 10;
            int w = _card.Width - x * 2;

            foreach (Label lb in Lines())
            {
                lb.AutoSize = false;
                // This is the text height when wrapped at w, but never less than one font line, so
                // an empty label still takes up a line.
                int h = Math.Max(MeasureText(lb.Text, lb.Font, w), lb.Font.Height);
                lb.SetBounds(x, y, w, h);
                y += h + 8;
            }

            // The card ends 8 pixels below the last line's gap, so its height follows the content
            // instead of the 150 set at design time.
            _card.Height = y + 8;
            _btnCopy.Top = _card.Bottom + 14;
            _btnClose.Top = _card.Bottom + 14;
            ClientSize = new Size(ClientSize.Width, _btnClose.Bottom + 16);
        }

        // 联系方式各行，按行号排好
        private List<Label> Lines()
        {
            var lines = new List<Label> { _contact1, _contact2, _contact3 };
            // A label whose name is not known gets 99 from LineNo and sorts after the numbered
            // ones.
            lines.Sort((a, b) => LineNo(a.Name) - LineNo(b.Name));
            return lines;
        }

        private static int LineNo(string name)
        {
            switch (name)
            {
                case "_contact1": return 1;
                case "_contact2": return 2;
                case "_contact3": return 3;
                default: return 99;
            }
        }

        private static int MeasureText(
            string text,
            Font font,
            int width)
        {
            try
            {
                return TextRenderer.MeasureText(
                    text,
                    font,
                    new Size(width, 0),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            }
            catch (Exception)
            {
                // If measuring throws, a height of three font lines is used instead.
                return font.Height * 3;
            }
        }

        private void BtnCopy_Click(object sender, EventArgs e)
        {
            var sb = new StringBuilder();
            foreach (Label lb in Lines())
            {
                // Empty lines are skipped so the clipboard text has no blank rows, and each kept
                // line ends with a newline.
                if (string.IsNullOrEmpty(lb.Text)) continue;
                sb.AppendLine(lb.Text);
            }
            Clipboard.SetText(sb.ToString());
            // The new caption confirms the copy, and nothing here changes it back.
            _btnCopy.Text = "已复制";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._lblTitle = new System.Windows.Forms.Label();
            this._lblSub = new System.Windows.Forms.Label();
            this._card = new System.Windows.Forms.Panel();
            this._lblHead = new System.Windows.Forms.Label();
            this._contact1 = new System.Windows.Forms.Label();
            this._contact2 = new System.Windows.Forms.Label();
            this._contact3 = new System.Windows.Forms.Label();
            this._btnCopy = new System.Windows.Forms.Button();
            this._btnClose = new System.Windows.Forms.Button();
            this._card.SuspendLayout();
            this.SuspendLayout();

            // _lblTitle
            this._lblTitle.AutoSize = true;
            this._lblTitle.Font = new System.Drawing.Font(this.Font.FontFamily, 13F, System.Drawing.FontStyle.Bold);
            this._lblTitle.Location = new System.Drawing.Point(20, 16);
            this._lblTitle.Text = "联系我们";

            // _lblSub
            this._lblSub.AutoSize = true;
            this._lblSub.ForeColor = System.Drawing.Color.FromArgb(140, 140, 135);
            this._lblSub.Location = new System.Drawing.Point(22, 48);
            this._lblSub.Text = "使用中遇到问题，可通过以下方式联系。";

            // _lblHead
            this._lblHead.AutoSize = true;
            this._lblHead.Location = new System.Drawing.Point(16, 12);
            this._lblHead.Text = "联系方式";

            // _contact1
            this._contact1.Name = "_contact1";
            this._contact1.Location = new System.Drawing.Point(16, 40);
            this._contact1.Text = "电话：000-0000-0000";

            // _contact2
            this._contact2.Name = "_contact2";
            this._contact2.Location = new System.Drawing.Point(16, 64);
            this._contact2.Text = "邮箱：support@contact.example";

            // _contact3
            this._contact3.Name = "_contact3";
            this._contact3.Location = new System.Drawing.Point(16, 88);
            this._contact3.Text = "网站：www.contact.example";

            // _card
            this._card.BackColor = System.Drawing.Color.White;
            this._card.Location = new System.Drawing.Point(20, 76);
            this._card.Size = new System.Drawing.Size(380, 150);
            this._card.Controls.Add(this._lblHead);
            this._card.Controls.Add(this._contact1);
            this._card.Controls.Add(this._contact2);
            this._card.Controls.Add(this._contact3);
            this._card.Paint += Card_Paint;

            // _btnCopy
            this._btnCopy.BackColor = System.Drawing.Color.FromArgb(0, 120, 212);
            this._btnCopy.FlatAppearance.BorderSize = 0;
            this._btnCopy.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnCopy.ForeColor = System.Drawing.Color.White;
            this._btnCopy.Location = new System.Drawing.Point(216, 240);
            this._btnCopy.Size = new System.Drawing.Size(96, 28);
            this._btnCopy.Text = "复制";
            this._btnCopy.Click += BtnCopy_Click;

            // _btnClose
            this._btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnClose.FlatAppearance.BorderSize = 0;
            this._btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnClose.Location = new System.Drawing.Point(316, 240);
            this._btnClose.Size = new System.Drawing.Size(84, 28);
            this._btnClose.Text = "关闭";

            this.Controls.AddRange(new Control[]
            {
                this._lblTitle, this._lblSub,
                this._card,
                this._btnCopy, this._btnClose,
            });

            this.Text = "联系我们";
            this.ClientSize = new System.Drawing.Size(420, 284);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.CancelButton = this._btnClose;
            this._card.ResumeLayout(false);
            this._card.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
