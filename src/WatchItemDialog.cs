using System;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    internal sealed partial class WatchItemDialog : Form
    {
        private WatchItem _source;

        public WatchItem Item { get; private set; }

        public static WatchItemDialog Create(WatchItem source)
        {
            var d = new WatchItemDialog();
            d.Init(source);
            return d;
        }

        public WatchItemDialog()
        {
            InitializeComponent();
            BindEvents();
        }

        private void Init(WatchItem source)
        {
            _source = source;
            if (source != null)
            {
                _txtName.Text = source.Name;
                // TagString is preferred over Address.
                _txtAddress.Text = source.TagString ?? source.Address;
                _cboType.SelectedItem = source.DataType.ToString();
                // NumericUpDown throws if Length falls outside 1 to 65535.
                _numLength.Value = source.Length;
                _cboEnc.SelectedItem = source.StringEncoding == StringEncoding.UTF8 ? "UTF-8" : "ASCII";
                _txtRemark.Text = source.Remark ?? "";
            }
            else
            {
                _cboType.SelectedIndex = 0;
                _cboEnc.SelectedIndex = 0;
            }
            // Runs last so the OK button's state matches the prefilled address; a new entry starts
            // with it disabled.
            CheckAddress();
        }

        private void BindEvents()
        {
            _btnOk.Click += (_, __) => Save();
            _txtAddress.TextChanged += (_, __) => CheckAddress();
        }

        private void CheckAddress()
        {
            var text = _txtAddress.Text.Trim();
            if (string.IsNullOrEmpty(text))
            {
                _lblCheck.Text = "";
                _btnOk.Enabled = false;
                return;
            }
            var resolved = S7AddressParser.Resolve(text);
            if (resolved != null)
            {
                _lblCheck.Text = $"S7-1500 绝对地址: DB{resolved.DbNumber}.DBX{resolved.ByteOffset}.{resolved.BitOffset}";
                _lblCheck.ForeColor = Color.FromArgb(0, 140, 0);
                _btnOk.Enabled = true;
            }
            else
            {
                _lblCheck.Text = "✖ 无法解析地址";
                _lblCheck.ForeColor = Color.FromArgb(180, 0, 0);
                _btnOk.Enabled = false;
            }
        }

        private void Save()
        {
            var addr = _txtAddress.Text.Trim();
            // Enum.Parse relies on the type combo items being spelled exactly as S7DataType member
            // names.
            var type = (S7DataType)Enum.Parse(typeof(S7DataType), _cboType.SelectedItem.ToString());
            int len = (int)_numLength.Value;
            var enc = _cboEnc.SelectedItem.ToString() == "UTF-8" ? StringEncoding.UTF8 : StringEncoding.ASCII;

            var item = new WatchItem
            {
                Name = _txtName.Text.Trim(),
                Address = addr,
                TagString = addr,
                DataType = type,
                Length = len,
                StringEncoding = enc,
                Remark = _txtRemark.Text ?? "",
                Value = new object[1],
                Id = _source != null ? _source.Id : Guid.NewGuid().ToString("N")
            };

            if (item.Resolved == null)
            {
                MessageBox.Show("地址格式错误，请检查。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The OK button's own DialogResult would close the form after this handler runs;
                // resetting it to None keeps the dialog open so the address can be corrected.
                DialogResult = DialogResult.None;
                return;
            }

            Item = item;
            DialogResult = DialogResult.OK;
        }
    }
}
