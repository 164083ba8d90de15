/*
 * Lets the user pick or enter the S7 address and variable name for a ladder element's operand, and
 * returns the chosen name. Init must run before the dialog takes input, because every handler
 * reads _items. As the address is typed, the list below is refiltered and the name box is refilled
 * automatically until the user edits it. Clicking a row copies its address and name into the
 * boxes. Each change is validated, and the OK button is enabled only when there is no error.
 * Accept either reuses a matching watch item or builds a new one for the caller through
 * NewVariable.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace zenrelin.S7Simulator {
    /// <summary>
    /// Ladder 地址对话框:上方输地址与名称,下方变量列表可选用;可新建并命名。
    /// 返回最终变量名 SelectedName;新建条目经 NewVariable 给出。
    /// </summary>
    internal sealed class LadderAddressDialog : Form {
        private static readonly Color HintNormal;
        private static readonly Color HintError;
        private List<WatchItem> _items;
        /// <summary>
        /// True while code writes to the text boxes, so their TextChanged handlers skip
        /// auto-naming, refiltering and validation.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Last name that code put into the name box; while the box still equals it, the user has
        /// not edited the name and AutoName may overwrite it.
        /// </summary>
        private string _autoName;
        private Label _lblAddr;
        private TextBox _txtAddr;
        private Label _lblName;
        private TextBox _txtName;
        private ListView _list;
        private ColumnHeader _colName;
        private ColumnHeader _colAddr;
        private ColumnHeader _colType;
        private ColumnHeader _colRemark;
        private Label _lblCount;
        private Button _btnOk;
        private Button _btnCancel;

        public string SelectedName { get; private set; }
        /// <summary>
        /// Set only when Accept finds no item with both the same name and the same address;
        /// otherwise it stays null.
        /// </summary>
        public WatchItem NewVariable { get; private set; }

        static LadderAddressDialog() {
            HintNormal = Color.FromArgb(110, 120, 135);
            HintError = Color.FromArgb(200, 60, 60);
        }

        public LadderAddressDialog() {
            Text = "选择地址";
            Font = Ui.Normal;
            BackColor = Ui.Surface;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 420);
            _lblAddr = Ui.Lbl("地址", 44); _lblAddr.Location = new Point(14, 16);
            _txtAddr = Ui.Txt(200, ""); _txtAddr.Location = new Point(60, 14);
            _lblName = Ui.Lbl("名称", 44); _lblName.Location = new Point(276, 16);
            _txtName = Ui.Txt(210, ""); _txtName.Location = new Point(322, 14);
            _list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, GridLines = true, Location = new Point(14, 48), Size = new Size(532, 312), Font = Ui.Normal };
            _colName = new ColumnHeader { Text = "名称", Width = 140 };
            _colAddr = new ColumnHeader { Text = "地址", Width = 120 };
            _colType = new ColumnHeader { Text = "类型", Width = 80 };
            _colRemark = new ColumnHeader { Text = "备注", Width = 170 };
            _list.Columns.AddRange(new[] { _colName, _colAddr, _colType, _colRemark });
            _lblCount = Ui.Lbl("", 350); _lblCount.Location = new Point(14, 378); _lblCount.ForeColor = HintNormal; _lblCount.AutoEllipsis = true;
            _btnOk = Ui.PrimaryBtn("确定", 80, (s, e) => Accept()); _btnOk.Location = new Point(376, 374);
            _btnCancel = Ui.Btn("取消", 80, null); _btnCancel.Location = new Point(466, 374); _btnCancel.DialogResult = DialogResult.Cancel;
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
            Controls.AddRange(new Control[] { _lblAddr, _txtAddr, _lblName, _txtName, _list, _lblCount, _btnOk, _btnCancel });
            // AutoName runs before Fill, so the validation that Fill ends with sees the updated
            // name.
            _txtAddr.TextChanged += (s, e) => { if (!_loading) { AutoName(); Fill(); } };
            _txtName.TextChanged += (s, e) => { if (!_loading) CheckInput(); };
            _list.SelectedIndexChanged += (s, e) => Pick();
            // Pick copies the clicked row first, so Accept validates and returns that row's
            // values.
            _list.DoubleClick += (s, e) => { Pick(); Accept(); };
        }

        /// <summary>current 为元件现有的操作数（变量名或地址）。</summary>
        public void Init(List<WatchItem> items, string current) {
            _items = items ?? new List<WatchItem>();
            // An exact, case-sensitive name match is preferred to an address match; the other
            // lookups in this class ignore case.
            var w = _items.Find(x => x.Name == current) ?? _items.Find(x => x.Address == current);
            _loading = true;
            _txtAddr.Text = w != null ? w.Address : current ?? "";
            _txtName.Text = w != null ? w.Name ?? "" : "";
            _loading = false;
            // Treating the loaded name as automatic lets later address edits keep renaming it
            // until the user types a name.
            _autoName = _txtName.Text;
            Fill();
        }

        /// <summary>名称未手改时随地址更新：已有条目取其名称，新地址取地址的字母数字（M0.1→M0_1）。</summary>
        private void AutoName() {
            // The user changed the name by hand, so it is left alone from now on.
            if (_txtName.Text != _autoName) return;
            string a = _txtAddr.Text.Trim();
            var w = _items.Find(x => string.Equals(x.Address, a, System.StringComparison.OrdinalIgnoreCase));
            var sb = new System.Text.StringBuilder();
            // Each non-alphanumeric character becomes an underscore, e.g. DB1.DBX0.0 gives
            // DB1_DBX0_0.
            foreach (char c in a) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            // A known address, matched case-insensitively, takes its item's name, which may be
            // empty and then fails validation.
            _autoName = w != null ? w.Name ?? "" : sb.ToString();
            _loading = true; _txtName.Text = _autoName; _loading = false;
        }

        private void Fill() {
            var list = LadderAddressFilter.Filter(_items, _txtAddr.Text.Trim());
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var w in list)
                _list.Items.Add(new ListViewItem(new[] { w.Name ?? "", w.Address ?? "", S7DataTypes.Name(w.DataType), w.Remark ?? "" }) { Tag = w });
            _list.EndUpdate();
            CheckInput();
        }

        private void Pick() {
            // Deselecting also raises SelectedIndexChanged, with no item selected; that case is
            // ignored.
            if (_list.SelectedItems.Count == 0) return;
            var w = (WatchItem)_list.SelectedItems[0].Tag;
            _loading = true;
            _txtAddr.Text = w.Address ?? "";
            _txtName.Text = w.Name ?? "";
            _loading = false;
            // The picked name counts as automatic, so typing a new address afterwards replaces it.
            _autoName = _txtName.Text;
            CheckInput();
        }

        /// <summary>地址须可解析；名称须为标识符，且不与其他地址的条目重名。错误在计数行以红字提示。</summary>
        private bool CheckInput() {
            // Checks run in this order and the first failure wins: empty address, unparsable
            // address (TryParse supplies the message), invalid identifier, then name conflict.
            string a = _txtAddr.Text.Trim(), n = _txtName.Text.Trim(), err = null;
            S7Address addr;
            if (a.Length == 0) err = "请输入地址";
            else if (!S7Address.TryParse(a, out addr, out err)) { }
            else if (!ExternalVars.IsValidIdent(n)) err = "名称须以字母或下划线开头，只含字母、数字、下划线";
            else {
                var same = _items.Find(x => string.Equals(x.Name, n, System.StringComparison.OrdinalIgnoreCase));
                // A name is allowed only if it is unused or already belongs to this same address.
                // E.g. if Start is mapped to M0.0, entering M0.1 with the name Start reports the
                // conflict with M0.0.
                if (same != null && !string.Equals(same.Address, a, System.StringComparison.OrdinalIgnoreCase)) err = "名称已用于 " + same.Address;
            }
            _lblCount.ForeColor = err == null ? HintNormal : HintError;
            // With no error, the label shows how many filtered rows the list holds.
            _lblCount.Text = err ?? ("共 " + _list.Items.Count + " 项");
            _btnOk.Enabled = err == null;
            return err == null;
        }

        /// <summary>选用已有条目（名称与地址都相同）；否则新建监控项，经 NewVariable 交给调用方。</summary>
        private void Accept() {
            // The double-click path bypasses the disabled OK button, so validation is repeated
            // here.
            if (!CheckInput()) return;
            string a = _txtAddr.Text.Trim(), n = _txtName.Text.Trim();
            var w = _items.Find(x => string.Equals(x.Name, n, System.StringComparison.OrdinalIgnoreCase) && string.Equals(x.Address, a, System.StringComparison.OrdinalIgnoreCase));
            if (w == null) {
                // I/Q/M 带位号、DB 带两段点号的是位地址（BOOL），其余按监控项默认类型。
                var parts = a.Split('.');
                // Examples: M0.1 has two parts and is a bit, MW10 is not, DB1.DBX0.0 has three
                // parts and is a bit, DB1.DBW2 has two and is not.
                bool bit = a.StartsWith("DB", System.StringComparison.OrdinalIgnoreCase) ? parts.Length > 2 : parts.Length > 1;
                NewVariable = new WatchItem { Name = n, Address = a, Remark = "" };
                if (bit) NewVariable.DataType = S7DataType.Bool;
            }
            // A reused item returns its stored name, with its own casing, rather than the typed
            // text.
            SelectedName = w != null ? w.Name : n;
            // Setting DialogResult closes the modal dialog with OK.
            DialogResult = DialogResult.OK;
        }
    }
}
