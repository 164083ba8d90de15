/*
 * Collects a project name and a description, and closes with OK only when the trimmed name is not
 * empty. CreateNew and CreateEdit fill in the caption and the fields, and the caller then shows
 * the dialog and reads ProjectName and Description.
 */
using System;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>新建 / 编辑项目的小弹窗：名字不能为空，默认值由调用方给出。</summary>
    public class ProjectDialog : Form
    {
        private System.ComponentModel.IContainer components;
        private Label _lblName;
        private TextBox _txtName;
        private Label _lblDesc;
        private TextBox _txtDesc;
        private Label _lblTip;
        private Button _btnOk;
        private Button _btnCancel;

        public ProjectDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This is trimmed the same way as the check in BtnOk_Click, so an accepted dialog returns
        /// a non-empty name, while Description comes back as typed.
        /// </summary>
        public string ProjectName => _txtName.Text.Trim();
        public string Description => _txtDesc.Text;

        private void BtnOk_Click(object sender, EventArgs e)
        {
            var name = _txtName.Text.Trim();
            // A name made only of spaces also fails, and the dialog stays open because
            // DialogResult is not set.
            if (name.Length == 0)
            {
                _lblTip.Text = "名字不能为空。";
                return;
            }
            Accept();
        }

        private void TxtName_TextChanged(object sender, EventArgs e)
        {
            // Typing clears any earlier error message.
            _lblTip.Text = string.Empty;
        }

        private void Accept()
        {
            // The OK button has no DialogResult of its own, so the form closes only here, after
            // validation has passed.
            DialogResult = DialogResult.OK;
        }

        public static ProjectDialog CreateNew(string defaultName)
        {
            return new ProjectDialog
            {
                Text = "新建项目",
                _txtName = { Text = defaultName },
            };
        }

        public static ProjectDialog CreateEdit(PlcProject project)
        {
            return new ProjectDialog
            {
                Text = "编辑项目",
                _txtName = { Text = project.Name, ReadOnly = false },
                _txtDesc = { Text = project.Description },
            };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._lblName = new System.Windows.Forms.Label();
            this._txtName = new System.Windows.Forms.TextBox();
            this._lblDesc = new System.Windows.Forms.Label();
            this._txtDesc = new System.Windows.Forms.TextBox();
            this._lblTip = new System.Windows.Forms.Label();
            this._btnOk = new System.Windows.Forms.Button();
            this._btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();

            // _lblName
            this._lblName.AutoSize = true;
            this._lblName.Location = new System.Drawing.Point(20, 22);
            this._lblName.Text = "名称：";

            // _txtName
            this._txtName.Location = new System.Drawing.Point(92, 18);
            this._txtName.Width = 360;
            this._txtName.TextChanged += TxtName_TextChanged;

            // _lblDesc
            this._lblDesc.AutoSize = true;
            this._lblDesc.Location = new System.Drawing.Point(20, 58);
            this._lblDesc.Text = "描述：";

            // _txtDesc
            this._txtDesc.Location = new System.Drawing.Point(92, 55);
            this._txtDesc.Width = 360;
            this._txtDesc.Height = 70;
            this._txtDesc.Multiline = true;
            this._txtDesc.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;

            // _lblTip
            this._lblTip.AutoSize = true;
            this._lblTip.ForeColor = System.Drawing.Color.FromArgb(140, 140, 135);
            this._lblTip.Location = new System.Drawing.Point(92, 140);
            this._lblTip.Text = string.Empty;

            // _btnOk
            this._btnOk.BackColor = System.Drawing.Color.FromArgb(0, 120, 212);
            this._btnOk.FlatAppearance.BorderSize = 0;
            this._btnOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnOk.ForeColor = System.Drawing.Color.White;
            this._btnOk.Location = new System.Drawing.Point(316, 172);
            this._btnOk.Size = new System.Drawing.Size(80, 28);
            this._btnOk.Text = "确定";
            this._btnOk.Click += BtnOk_Click;

            // _btnCancel
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCancel.FlatAppearance.BorderSize = 0;
            this._btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnCancel.Location = new System.Drawing.Point(396, 172);
            this._btnCancel.Size = new System.Drawing.Size(56, 28);
            this._btnCancel.Text = "取消";

            this.Controls.AddRange(new Control[]
            {
                this._lblName, this._txtName,
                this._lblDesc, this._txtDesc,
                this._lblTip,
                this._btnOk, this._btnCancel,
            });

            this.Text = "项目";
            this.Size = new System.Drawing.Size(480, 248);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.AcceptButton = this._btnOk;
            this.CancelButton = this._btnCancel;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
