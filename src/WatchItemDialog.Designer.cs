using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    partial class WatchItemDialog
    {
        private System.ComponentModel.IContainer components;

        private Panel _pnlButtons;
        private Button _btnOk;
        private Button _btnCancel;
        private Label _lblName, _lblAddress, _lblType, _lblLength, _lblEnc, _lblRemark, _lblCheck;
        private TextBox _txtName, _txtAddress, _txtRemark;
        private ComboBox _cboType, _cboEnc;
        private NumericUpDown _numLength;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._lblName = new Label();
            this._txtName = new TextBox();
            this._lblAddress = new Label();
            this._txtAddress = new TextBox();
            this._lblType = new Label();
            this._cboType = new ComboBox();
            this._lblLength = new Label();
            this._numLength = new NumericUpDown();
            this._lblEnc = new Label();
            this._cboEnc = new ComboBox();
            this._lblRemark = new Label();
            this._txtRemark = new TextBox();
            this._lblCheck = new Label();
            this._pnlButtons = new Panel();
            this._btnOk = new Button();
            this._btnCancel = new Button();
            this.SuspendLayout();

            this.Text = "监控变量";
            this.ClientSize = new Size(470, 280);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(243, 245, 248);

            this._lblName.Text = "名称(可选)";
            this._lblName.Location = new Point(14, 20);
            this._lblName.Size = new Size(80, 20);

            this._txtName.Location = new Point(100, 18);
            this._txtName.Size = new Size(340, 22);

            this._lblAddress.Text = "地址";
            this._lblAddress.Location = new Point(14, 56);
            this._lblAddress.Size = new Size(80, 20);

            this._txtAddress.Location = new Point(100, 54);
            this._txtAddress.Size = new Size(340, 22);

            this._lblType.Text = "类型";
            this._lblType.Location = new Point(14, 92);
            this._lblType.Size = new Size(80, 20);

            this._cboType.Location = new Point(100, 90);
            this._cboType.Size = new Size(340, 20);
            this._cboType.DropDownStyle = ComboBoxStyle.DropDownList;
            this._cboType.Items.AddRange(S7DataTypes.Names);

            this._lblLength.Text = "长度";
            this._lblLength.Location = new Point(14, 128);
            this._lblLength.Size = new Size(80, 20);

            this._numLength.Location = new Point(100, 126);
            this._numLength.Size = new Size(120, 20);
            this._numLength.Minimum = 1;
            this._numLength.Maximum = 65535;
            this._numLength.TextAlign = HorizontalAlignment.Center;

            this._lblEnc.Text = "STRING编码";
            this._lblEnc.Location = new Point(14, 164);
            this._lblEnc.Size = new Size(80, 20);

            this._cboEnc.Location = new Point(100, 162);
            this._cboEnc.Size = new Size(120, 20);
            this._cboEnc.DropDownStyle = ComboBoxStyle.DropDownList;
            this._cboEnc.Items.AddRange(new object[] { "ASCII", "UTF-8" });

            this._lblRemark.Text = "备注";
            this._lblRemark.Location = new Point(14, 182);
            this._lblRemark.Size = new Size(80, 20);
            this._lblRemark.Visible = false;

            this._txtRemark.Location = new Point(100, 200);
            this._txtRemark.Size = new Size(340, 22);
            this._txtRemark.Visible = false;

            this._lblCheck.Location = new Point(14, 200);
            this._lblCheck.Size = new Size(440, 20);
            this._lblCheck.Visible = true;

            this._pnlButtons.Dock = DockStyle.Bottom;
            this._pnlButtons.Height = 56;

            this._btnOk.Text = "确定";
            this._btnOk.Size = new Size(80, 28);
            this._btnOk.Location = new Point(280, 14);
            this._btnOk.DialogResult = DialogResult.OK;

            this._btnCancel.Text = "取消";
            this._btnCancel.Size = new Size(80, 28);
            this._btnCancel.Location = new Point(370, 14);
            this._btnCancel.DialogResult = DialogResult.Cancel;

            this._pnlButtons.Controls.Add(this._btnCancel);
            this._pnlButtons.Controls.Add(this._btnOk);

            this.AcceptButton = this._btnOk;
            this.CancelButton = this._btnCancel;

            this.Controls.Add(this._txtRemark);
            this.Controls.Add(this._lblRemark);
            this.Controls.Add(this._numLength);
            this.Controls.Add(this._txtName);
            this.Controls.Add(this._lblName);
            this.Controls.Add(this._lblLength);
            this.Controls.Add(this._lblEnc);
            this.Controls.Add(this._cboEnc);
            this.Controls.Add(this._lblCheck);
            this.Controls.Add(this._lblType);
            this.Controls.Add(this._cboType);
            this.Controls.Add(this._lblAddress);
            this.Controls.Add(this._txtAddress);
            this.Controls.Add(this._pnlButtons);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
