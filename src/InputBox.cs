/*
 * Shows a small modal prompt with a text box prefilled with the given value. OK and Cancel close
 * it through their DialogResult values, and Value reads the box afterwards.
 */
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>输入框：提示文字、一个文本框与确定/取消；确定后 Value 为输入的文本。</summary>
    internal sealed class InputBox : Form
    {
        private readonly TextBox _txt;

        /// <summary>
        /// This reads the text box directly, so it holds the typed text even after Cancel. Callers
        /// should check the dialog result first.
        /// </summary>
        public string Value { get { return _txt.Text; } }

        public InputBox(string title, string prompt, string value)
        {
            Text = title;
            Font = Ui.Normal;
            BackColor = Ui.Surface;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(400, 140);

            Label lbl = Ui.Lbl(prompt, 0);
            lbl.Location = new Point(14, 12);
            _txt = Ui.Txt(372, value);
            _txt.Location = new Point(14, 62);
            Button ok = Ui.PrimaryBtn("确定", 80, null);
            ok.Location = new Point(216, 100);
            ok.DialogResult = DialogResult.OK;
            Button cancel = Ui.Btn("取消", 80, null);
            cancel.Location = new Point(306, 100);
            cancel.DialogResult = DialogResult.Cancel;

            // Enter triggers OK and Esc triggers Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { lbl, _txt, ok, cancel });
        }
    }
}
