/*
 * Shows a fixed-size modal dialog that lists PlcUnit objects by their ToString name. OK, a
 * double-click or Enter set DialogResult to OK, and Cancel or Esc set it to Cancel. The caller
 * then reads SelectedPlc.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>TIA 项目里有多个 PLC 时，选择要导入的那个。</summary>
    internal sealed class PlcSelectionForm : Form
    {
        private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Font = Ui.Normal };

        public PlcSelectionForm(List<PlcUnit> plcs)
        {
            Text = "选择要导入的 PLC";
            Font = Ui.Normal;
            BackColor = Ui.Surface;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 260);

            _list.Items.AddRange(plcs.ToArray());
            // Selecting index 0 needs at least one PLC in the list. It also means OK returns the
            // first PLC even if nothing is clicked.
            _list.SelectedIndex = 0;
            _list.DoubleClick += (s, e) => DialogResult = DialogResult.OK;
            Button ok = Ui.PrimaryBtn("确定", 80, (s, e) => DialogResult = DialogResult.OK);
            Button cancel = Ui.Btn("取消", 80, (s, e) => DialogResult = DialogResult.Cancel);
            ok.Location = new Point(172, 7);
            cancel.Location = new Point(260, 7);
            Panel bar = Ui.Toolbar(ok, cancel);
            bar.Dock = DockStyle.Bottom;
            // The fill list is added before the docked bar, so the bar claims the bottom strip and
            // the list fills what remains.
            Controls.Add(_list);
            Controls.Add(bar);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// This is null when nothing is selected.
        /// </summary>
        public PlcUnit SelectedPlc { get { return _list.SelectedItem as PlcUnit; } }
    }
}
