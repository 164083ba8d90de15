/*
 * Edits or creates a watch entry: Create builds the dialog and fills it from an existing item, or
 * picks the first type and encoding when given null. Each change to the address text reparses it,
 * showing the resolved absolute address or an error, and enables OK only when parsing succeeds.
 * Clicking OK runs Save, which builds a new WatchItem from the fields and publishes it through
 * Item only if that item's own reparse succeeds; otherwise the dialog stays open.
 */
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
                _txtAddress.Text = source.Address;
                _cboType.SelectedItem = S7DataTypes.Name(source.DataType);
                // NumericUpDown throws if StringLength falls outside 1 to 65535.
                _numLength.Value = source.StringLength;
                // Any encoding label other than UTF-8 falls back to ASCII, so the selection always
                // matches one of the two combo items.
                _cboEnc.SelectedItem = source.GetEncodingLabel() == "UTF-8" ? "UTF-8" : "ASCII";
                _txtRemark.Text = source.Remark ?? "";
            }
            else
            {
                _cboType.SelectedIndex = 0;
                _cboEnc.SelectedIndex = 0;
            }
            // Setting the address text above fires TextChanged, but an empty or new address leaves
            // the text unchanged, so this call ensures OK starts disabled.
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
                // An empty address clears the message and disables OK without showing an error.
                _lblCheck.Text = "";
                _btnOk.Enabled = false;
                return;
            }
            S7Address resolved;
            string error;
            if (S7Address.TryParse(text, out resolved, out error))
            {
                _lblCheck.Text = "S7-1500 绝对地址: " + resolved.ToDisplay();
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
            // The type combo items are the S7DataType member names in capitals.
            var type = (S7DataType)Enum.Parse(typeof(S7DataType), _cboType.SelectedItem.ToString(), true);
            int len = (int)_numLength.Value;
            var enc = _cboEnc.SelectedItem.ToString();

            var item = new WatchItem
            {
                Name = _txtName.Text.Trim(),
                Address = addr,
                DataType = type,
                StringLength = len,
                StringEncodingName = enc,
                Remark = _txtRemark.Text ?? ""
            };

            item.Reparse();
            if (item.Parsed == null)
            {
                MessageBox.Show("地址格式错误，请检查。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The OK button's DialogResult would otherwise close the form after this click, so
                // resetting it to None keeps the dialog open for correction.
                DialogResult = DialogResult.None;
                return;
            }

            // Item is set only here, so it stays null after Cancel or a failed save.
            Item = item;
            DialogResult = DialogResult.OK;
        }
    }
}
