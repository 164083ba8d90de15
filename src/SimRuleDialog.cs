/*
 * A dialog that creates a new simulation rule or edits an existing one, and hands it back through
 * Rule. Create builds the form, then Init fills the three drop-downs, wires the events and loads
 * the fields from the source rule or from defaults. Every change to the address box runs
 * CheckAddress. It parses the address, compares it against the other rules and turns the OK button
 * on or off. The pick button opens a temporary grid that copies a variable's fields into the form.
 * OK runs Save, which reads the controls back into a SimRule and closes the dialog with
 * DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 新建/编辑仿真单元的对话框。
    /// 用法：using(var dlg = SimRuleDialog.Create(...)) { if (dlg.ShowDialog(this) == DialogResult.OK) { Rule = dlg.Rule; ... } }
    /// </summary>
    internal sealed class SimRuleDialog : Form
    {
        /// <summary>用户保存后产出的仿真单元；Cancel 时为 null。</summary>
        public SimRule Rule { get; private set; }

        /// <summary>
        /// Only sets up the controls. The lists are filled and the events wired in Init, so an
        /// instance made here without Create has empty drop-downs and buttons that do nothing.
        /// </summary>
        public SimRuleDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 构建对话框。variables 用来选择变量地址；
        /// existingRules 用于检查地址和已有规则是否重复。
        /// </summary>
        public static SimRuleDialog Create(SimRule source, List<WatchItem> variables, List<SimRule> existingRules)
        {
            // Init runs after the constructor because it needs the controls that
            // InitializeComponent builds.
            var dlg = new SimRuleDialog();
            dlg.Init(source, variables, existingRules);
            return dlg;
        }

        public static SimRuleDialog Create(SimRule source, List<WatchItem> variables)
        {
            // With no rule list, Init uses an empty list, so no address is ever reported as a
            // duplicate.
            return Create(source, variables, null);
        }

        /// <summary>
        /// Null when creating a new rule. When editing, Save writes into this object, and
        /// FindDuplicate skips it by reference.
        /// </summary>
        private SimRule _source;
        /// <summary>
        /// Never null after Init; a null argument becomes an empty list.
        /// </summary>
        private List<WatchItem> _variables;
        /// <summary>
        /// The rules checked for address clashes; a null argument becomes an empty list.
        /// </summary>
        private List<SimRule> _existing;

        private void Init(SimRule source, List<WatchItem> variables, List<SimRule> existingRules)
        {
            _source = source;
            _variables = variables ?? new List<WatchItem>();
            _existing = existingRules ?? new List<SimRule>();

            if (source == null)
            {
                Text = "新建预设规则";
            }
            else
            {
                Text = "编辑仿真单元";
            }

            // 数字类型下拉：填中文标签 + 枚举值
            _cboType.Items.Clear();
            // Enum.GetValues returns the members in order of their numeric value, so the type list
            // follows that order.
            foreach (S7DataType dt in Enum.GetValues(typeof(S7DataType)))
            {
                var item = new NamedItem(S7DataTypes.Name(dt), dt);
                _cboType.Items.Add(item);
            }

            _cboKind.Items.Clear();
            // The kinds SimEngine computes, labelled by SimRule.KindName.
            foreach (SimRuleKind k in new[] { SimRuleKind.Fixed, SimRuleKind.Random, SimRuleKind.Sine, SimRuleKind.Ramp })
                _cboKind.Items.Add(new NamedItem(new SimRule { Kind = k }.KindName, k));

            _cboEnc.Items.Clear();
            // The stored name goes straight into StringEncodingName on save (STRING rules only).
            _cboEnc.Items.Add(new NamedItem("ASCII", "ascii"));
            _cboEnc.Items.Add(new NamedItem("UTF-8", "utf-8"));

            // Events are bound before the fields are filled. Assigning the address text then
            // raises TextChanged, so the check label already describes the loaded address.
            BindEvents();

            if (_source != null)
            {
                _txtAddress.Text = _source.Address;
                _txtName.Text = _source.VariableName;
                SelectByValue(_cboType, _source.DataType);
                SelectByValue(_cboKind, _source.Kind);
                _txtMin.Text = _source.Min.ToString(CultureInfo.InvariantCulture);
                _txtMax.Text = _source.Max.ToString(CultureInfo.InvariantCulture);
                // The fixed value is formatted by the codec for the rule's data type, whereas min
                // and max use invariant ToString.
                _txtFixed.Text = S7ValueCodec.FormatNumber(_source.DataType, _source.FixedValue);
                // A stored step of zero or less shows as 1; for example, -2 appears as "1".
                _txtStep.Text = Math.Abs(_source.Step <= 0 ? 1 : _source.Step).ToString(CultureInfo.InvariantCulture);
                // A non-positive stored period shows as the default 5 s.
                _txtPeriod.Text = _source.PeriodSeconds <= 0 ? "5" : _source.PeriodSeconds.ToString(CultureInfo.InvariantCulture);
                // Clamped to the NumericUpDown range of 50..600000 set in InitializeComponent,
                // because assigning a Value outside Minimum and Maximum throws. For example, a
                // stored 20 shows as 50.
                _numInterval.Value = Math.Max(50, Math.Min(600000, _source.IntervalMs));
                _txtRemark.Text = _source.Remark;
                SelectByValue(_cboEnc, _source.StringEncodingName);
            }
            else
            {
                _txtAddress.Text = "DB1.DBW0";
                _txtName.Text = "新预设规则";
                SelectByValue(_cboType, S7DataType.Int);
                SelectByValue(_cboKind, SimRuleKind.Random);
                _txtMin.Text = "0";
                _txtMax.Text = "5";
                _txtStep.Text = "1";
                _txtPeriod.Text = "5";
                _numInterval.Value = 5000;
                SelectByValue(_cboEnc, "utf-8");
                _txtRemark.Text = "";
            }
            // These fallbacks cover values SelectByValue could not find. For example, a stored
            // kind outside the four listed ends up as Fixed, the first item.
            if (_cboType.SelectedIndex < 0 && _cboType.Items.Count > 0) _cboType.SelectedIndex = 0;
            if (_cboKind.SelectedIndex < 0 && _cboKind.Items.Count > 0) _cboKind.SelectedIndex = 0;
            if (_cboEnc.SelectedIndex < 0 && _cboEnc.Items.Count > 0) _cboEnc.SelectedIndex = 0;
            UpdateKindState();
        }

        /// <summary>
        /// If nothing matches, the current selection stays as it was.
        /// </summary>
        private static void SelectByValue(ComboBox combo, object value)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                var item = combo.Items[i] as NamedItem;
                // Equals on boxed values needs the same runtime type: an int never matches an
                // S7DataType or SimRuleKind item. _cboEnc stores names, so it must be looked up
                // with a string.
                if (item != null && Equals(item.value, value))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        private void BindEvents()
        {
            // Init calls this once; a second call would attach every handler twice.
            _cboKind.SelectedIndexChanged += (_, __) => UpdateKindState();
            _txtAddress.TextChanged += (_, __) => CheckAddress();
            _btnPickVar.Click += (_, __) => PickVariable();
            // _btnOk has no DialogResult of its own, so the dialog stays open when Save returns
            // early on a bad address.
            _btnOk.Click += (_, __) => Save();
            // Cancel leaves Rule null and leaves the source rule untouched.
            _btnCancel.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
        }

        /// <summary>
        /// Builds a throwaway modal form with a read-only grid. On OK it copies the chosen
        /// variable's address, name, type and remark into this dialog.
        /// </summary>
        private void PickVariable()
        {
            var hasItems = _variables != null && _variables.Count > 0;
            if (!hasItems)
            {
                MessageBox.Show(this, "当前变量表为空，请先加载变量配置后再选择。");
                return;
            }

            var frm = new Form();
            frm.Text = "选择变量点位";
            frm.StartPosition = FormStartPosition.CenterParent;
            frm.Size = new Size(620, 520);
            frm.MinimumSize = new Size(440, 320);
            frm.MinimizeBox = false;
            frm.MaximizeBox = false;
            frm.ShowInTaskbar = false;
            frm.FormBorderStyle = FormBorderStyle.FixedDialog;

            var lblHint = new Label();
            lblHint.Text = "双击或选中后点击“选择”，选中变量所在行可以直接写入地址：";
            lblHint.AutoSize = true;
            lblHint.Location = new Point(12, 12);

            var grid = new DataGridView();
            grid.Location = new Point(12, 42);
            grid.Size = new Size(580, 390);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.AutoGenerateColumns = false;
            grid.RowHeadersVisible = false;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.BorderStyle = BorderStyle.FixedSingle;
            var c1 = new DataGridViewTextBoxColumn();
            c1.HeaderText = "地址";
            c1.Width = 100;
            var c2 = new DataGridViewTextBoxColumn();
            c2.HeaderText = "类型";
            c2.Width = 90;
            var c3 = new DataGridViewTextBoxColumn();
            c3.HeaderText = "符号名";
            c3.Width = 130;
            var c4 = new DataGridViewTextBoxColumn();
            c4.HeaderText = "备注";
            c4.Width = 130;
            grid.Columns.Add(c1);
            grid.Columns.Add(c2);
            grid.Columns.Add(c3);
            grid.Columns.Add(c4);

            // One row per variable, in list order; its Tag is the variable. Picking a row writes
            // its address into the address box.
            for (int i = 0; i < _variables.Count; i++)
            {
                var v = _variables[i];
                var row = grid.Rows[grid.Rows.Add()];
                row.Cells[0].Value = v.Address;
                row.Cells[1].Value = S7DataTypes.Name(v.DataType);
                row.Cells[2].Value = v.Name ?? "";
                row.Cells[3].Value = v.Remark ?? "";
                row.Tag = v;
            }

            var btnOk = new Button();
            btnOk.Text = "选择";
            btnOk.Location = new Point(460, 440);
            btnOk.Size = new Size(60, 28);
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            var btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(532, 440);
            btnCancel.Size = new Size(60, 28);
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            frm.Controls.Add(lblHint);
            frm.Controls.Add(grid);
            frm.Controls.Add(btnOk);
            frm.Controls.Add(btnCancel);
            // RowIndex is -1 on the header row, so only a double-click on a data row confirms.
            // Setting DialogResult closes the modal form just like the 选择 button.
            grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) frm.DialogResult = DialogResult.OK; };

            // CurrentRow is checked because an OK with no current row has nothing to copy.
            if (frm.ShowDialog(this) == DialogResult.OK && grid.CurrentRow != null)
            {
                var row = grid.CurrentRow;
                // The Tag, not row.Index: a click on a column header sorts the rows.
                var v = (WatchItem)row.Tag;
                // This raises TextChanged, so the picked address is checked for format and
                // duplicates immediately.
                _txtAddress.Text = v.Address;
                // A variable without a name keeps the name already typed, but a null remark clears
                // the remark box.
                _txtName.Text = v.Name ?? _txtName.Text;
                SelectByValue(_cboType, v.DataType);
                _txtRemark.Text = v.Remark ?? "";
                _txtStep.Text = "1";
            }
            // Disposed here after the choice has been read from the grid.
            frm.Dispose();
        }

        private void UpdateKindState()
        {
            // With no kind selected, the panels follow Random, the same default Save uses.
            var kindItem = _cboKind.SelectedItem as NamedItem;
            SimRuleKind k;
            if (kindItem != null)
            {
                k = (SimRuleKind)kindItem.value;
            }
            else
            {
                k = SimRuleKind.Random;
            }
            // 正弦：周期
            _pnlTiming.Enabled = k == SimRuleKind.Sine;
            // 随机/正弦取范围，递增到最大值为止
            _pnlRange.Enabled = k == SimRuleKind.Random
                || k == SimRuleKind.Sine || k == SimRuleKind.Ramp;
            // 固定值
            _txtFixed.Enabled = k == SimRuleKind.Fixed;
        }

        /// <summary>
        /// Has three outcomes: red with OK disabled for an unparsable address, orange with OK still
        /// enabled for a duplicate, and green showing the parsed form. A duplicate therefore warns
        /// but does not block saving.
        /// </summary>
        private void CheckAddress()
        {
            var addr = TryParse(_txtAddress.Text);
            if (addr == null)
            {
                _btnOk.Enabled = false;
                _lblCheck.Text = "地址格式不对（例: DB1.DBD0、I0.0、M5.2、DB45.DBW10）";
                _lblCheck.ForeColor = Color.Red;
                return;
            }

            var dup = FindDuplicate(addr);
            if (dup.Length > 0)
            {
                _lblCheck.ForeColor = Color.FromArgb(185, 80, 0);
                _lblCheck.Visible = true;
                _lblCheck.Text = "⚠ 该地址与另一条仿真单元「" + dup + "」重复！保存后会有两条规则写同一地址，后者会覆盖前者。";
                _btnOk.Enabled = true;
                return;
            }
            _lblCheck.ForeColor = Color.Green;
            _lblCheck.Visible = true;
            _lblCheck.Text = "S7: " + addr.ToDisplay();
            _btnOk.Enabled = true;
        }

        /// <summary>
        /// Only area, DB number, byte offset and bit index make up the key. Two texts that parse to
        /// the same four values count as the same location.
        /// </summary>
        private static string AddressKey(S7Address a)
        {
            if (a == null)
            {
                return "";
            }
            // The key joins area, DB number, byte and bit, e.g. "132:1:10:0" for DB1 offset 10.
            // An unparsable address gives "", which never equals a real key.
            return a.Area.ToString() + ":" + a.DbNumber.ToString() + ":" +
                   a.ByteOffset.ToString() + ":" + a.BitIndex.ToString();
        }

        private static string AddressKey(string raw)
        {
            // Null is treated as empty text; any text that fails to parse gives the key "".
            return AddressKey(TryParse(raw ?? ""));
        }

        /// <summary>解析地址，格式不对时为 null</summary>
        private static S7Address TryParse(string text)
        {
            S7Address addr;
            string error;
            // The parser's error message is discarded; callers only need to know whether parsing
            // succeeded.
            return S7Address.TryParse(text, out addr, out error) ? addr : null;
        }

        /// <summary>
        /// Returns a description of the first rule in list order with the same key, or "" if there
        /// is none. The dialog's own source rule is skipped by reference, so editing a rule does
        /// not flag itself, while a separate copy with the same address would be flagged.
        /// </summary>
        private string FindDuplicate(S7Address addr)
        {
            var key = AddressKey(addr);
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }

            if (_existing != null && _existing.Count > 0)
            {
                for (int k = 0; k < _existing.Count; k++)
                {
                    SimRule src = _existing[k];
                    if (string.Equals(AddressKey(src.Address), key, StringComparison.Ordinal)
                        && !ReferenceEquals(src, _source))
                    {
                        // The keys matched and are non-empty, so this address parsed once already
                        // and a is not null.
                        var a = TryParse(src.Address);
                        return a.ToDisplay() + " " +
                               (string.IsNullOrEmpty(src.VariableName) ? "(无名)" : src.VariableName);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Empty or whitespace-only text returns the fallback. NumberStyles.Any with the invariant
        /// culture accepts signs, exponents and "," as a thousands separator, so "1,5" reads as 15,
        /// not 1.5.
        /// </summary>
        private double ParseDouble(string text, double fallback)
        {
            string t = (text ?? "").Trim();
            double v;
            if (double.TryParse(t, System.Globalization.NumberStyles.Any,
                                CultureInfo.InvariantCulture, out v))
            {
                return v;
            }
            return fallback;
        }

        private void Save()
        {
            // Parsed again here so that Save never stores an unparsable address, however it was
            // reached.
            var addr = TryParse(_txtAddress.Text);
            if (addr == null)
            {
                MessageBox.Show(this, "地址格式不对（例: DB1.DBD0、I0.0、M5.2、DB45.DBW10）", null, MessageBoxButtons.OK, MessageBoxIcon.None);
                return;
            }

            var item = _cboType.SelectedItem as NamedItem;
            var kindItem = _cboKind.SelectedItem as NamedItem;
            var encItem = _cboEnc.SelectedItem as NamedItem;
            S7DataType type = item != null ? (S7DataType)item.value : S7DataType.Int;
            SimRuleKind kind = kindItem != null ? (SimRuleKind)kindItem.value : SimRuleKind.Random;

            // An empty name is filled in from the address, type label and kind label, for example
            // "DB1.DBW0 <type> <kind>". It is written into the box and read back below.
            if (_txtName.Text.Trim().Length == 0)
            {
                _txtName.Text = _txtAddress.Text.Trim() + " " + (item != null ? item.text : "") + " " + (kindItem != null ? kindItem.text : "");
            }

            // The step is stored as parsed with no sign check, while Init shows a stored step of
            // zero or less as 1.
            double step = ParseDouble(_txtStep.Text, 1);

            // Min or max text that does not parse is stored as 0.
            double lower = ParseDouble(_txtMin.Text, 0);
            double upper = ParseDouble(_txtMax.Text, 0);
            if (kind == SimRuleKind.Random)
            {
                // Only Random is reordered, e.g. min 10, max 2 is stored as 2..10. The
                // other kinds keep min and max as typed.
                double lo = (upper < lower) ? upper : lower;
                double hi = (upper < lower) ? lower : upper;
                lower = lo;
                upper = hi;
            }

            // When editing, the caller's rule is changed in place, and Rule then refers to that
            // same object.
            var rule = _source ?? new SimRule();
            rule.Address = _txtAddress.Text.Trim();
            rule.VariableName = _txtName.Text.Trim();
            rule.Min = lower;
            rule.Max = upper;
            // Read even when the fixed-value box is disabled, so every kind stores whatever number
            // that box holds.
            rule.FixedValue = ParseDouble(_txtFixed.Text, 0);
            rule.Step = step;
            rule.DataType = type;
            rule.Kind = kind;
            rule.StringEncodingName = encItem != null ? (string)encItem.value : "utf-8";
            // Text that does not parse counts as 5 s, and zero or negative input is raised to
            // 1 ms.
            rule.PeriodSeconds = Math.Max(0.001, ParseDouble(_txtPeriod.Text, 5));
            // The NumericUpDown limits keep this between 50 and 600000 before the decimal is cast
            // to int.
            rule.IntervalMs = (int)_numInterval.Value;
            rule.Remark = _txtRemark.Text.Trim();

            // Rule is set before Close so that the caller can read it once ShowDialog returns OK.
            Rule = rule;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>下拉项：显示文本 + 值</summary>
        private sealed class NamedItem
        {
            /// <summary>
            /// The label ToString returns, which is the text the ComboBox shows.
            /// </summary>
            public readonly string text;
            /// <summary>
            /// The boxed value that SelectByValue and Save read: an S7DataType, a SimRuleKind or an
            /// encoding name.
            /// </summary>
            public readonly object value;
            public NamedItem(string text, object value) { this.text = text; this.value = value; }
            public override string ToString() { return text; }
        }

        // ============ 资源清理 ============
        protected override void Dispose(bool disposing)
        {
            // base.Dispose also disposes the child controls held in Controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label _lblAddress;
        private System.Windows.Forms.TextBox _txtAddress;
        private System.Windows.Forms.Button _btnPickVar;
        private System.Windows.Forms.Label _lblName;
        private System.Windows.Forms.TextBox _txtName;
        private System.Windows.Forms.Label _lblType;
        private System.Windows.Forms.ComboBox _cboType;
        private System.Windows.Forms.Label _lblKind;
        private System.Windows.Forms.ComboBox _cboKind;
        private System.Windows.Forms.Label _lblRange;
        private System.Windows.Forms.Panel _pnlRange;
        private System.Windows.Forms.TextBox _txtMin;
        private System.Windows.Forms.Label _lblTilde;
        private System.Windows.Forms.TextBox _txtMax;
        private System.Windows.Forms.Label _lblPair;
        private System.Windows.Forms.Panel _pnlPair;
        private System.Windows.Forms.Label _lblFixed;
        private System.Windows.Forms.TextBox _txtFixed;
        private System.Windows.Forms.Label _lblStep;
        private System.Windows.Forms.TextBox _txtStep;
        private System.Windows.Forms.Label _lblTiming;
        private System.Windows.Forms.Panel _pnlTiming;
        private System.Windows.Forms.TextBox _txtPeriod;
        private System.Windows.Forms.Label _lblPeriodUnit;
        private System.Windows.Forms.NumericUpDown _numInterval;
        private System.Windows.Forms.Label _lblIntervalUnit;
        private System.Windows.Forms.Label _lblEnc;
        private System.Windows.Forms.ComboBox _cboEnc;
        private System.Windows.Forms.Label _lblRemark;
        private System.Windows.Forms.TextBox _txtRemark;
        private System.Windows.Forms.Label _lblCheck;
        private System.Windows.Forms.Panel _pnlButtons;
        private System.Windows.Forms.Button _btnOk;
        private System.Windows.Forms.Button _btnCancel;

        /// <summary>
        /// Lays out the controls at fixed pixel positions with AutoScaleMode None. The interval box
        /// is limited to 50..600000, which Init clamps to. OK is the AcceptButton, so Enter runs
        /// Save, and the title, max value and interval set here are overwritten by Init.
        /// </summary>
        private void InitializeComponent()
        {
            this._lblAddress = new System.Windows.Forms.Label();
            this._txtAddress = new System.Windows.Forms.TextBox();
            this._btnPickVar = new System.Windows.Forms.Button();
            this._lblName = new System.Windows.Forms.Label();
            this._txtName = new System.Windows.Forms.TextBox();
            this._lblType = new System.Windows.Forms.Label();
            this._cboType = new System.Windows.Forms.ComboBox();
            this._lblKind = new System.Windows.Forms.Label();
            this._cboKind = new System.Windows.Forms.ComboBox();
            this._lblRange = new System.Windows.Forms.Label();
            this._pnlRange = new System.Windows.Forms.Panel();
            this._txtMin = new System.Windows.Forms.TextBox();
            this._lblTilde = new System.Windows.Forms.Label();
            this._txtMax = new System.Windows.Forms.TextBox();
            this._lblPair = new System.Windows.Forms.Label();
            this._pnlPair = new System.Windows.Forms.Panel();
            this._lblFixed = new System.Windows.Forms.Label();
            this._txtFixed = new System.Windows.Forms.TextBox();
            this._lblStep = new System.Windows.Forms.Label();
            this._txtStep = new System.Windows.Forms.TextBox();
            this._lblTiming = new System.Windows.Forms.Label();
            this._pnlTiming = new System.Windows.Forms.Panel();
            this._txtPeriod = new System.Windows.Forms.TextBox();
            this._lblPeriodUnit = new System.Windows.Forms.Label();
            this._numInterval = new System.Windows.Forms.NumericUpDown();
            this._lblIntervalUnit = new System.Windows.Forms.Label();
            this._lblEnc = new System.Windows.Forms.Label();
            this._cboEnc = new System.Windows.Forms.ComboBox();
            this._lblRemark = new System.Windows.Forms.Label();
            this._txtRemark = new System.Windows.Forms.TextBox();
            this._lblCheck = new System.Windows.Forms.Label();
            this._pnlButtons = new System.Windows.Forms.Panel();
            this._btnOk = new System.Windows.Forms.Button();
            this._btnCancel = new System.Windows.Forms.Button();
            this._pnlRange.SuspendLayout();
            this._pnlTiming.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._numInterval)).BeginInit();
            this._pnlButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // _lblAddress
            // 
            this._lblAddress.AutoSize = true;
            this._lblAddress.Location = new System.Drawing.Point(10, 16);
            this._lblAddress.Name = "_lblAddress";
            this._lblAddress.Size = new System.Drawing.Size(64, 12);
            this._lblAddress.TabIndex = 0;
            this._lblAddress.Text = "地址(&A):";
            // 
            // _txtAddress
            // 
            this._txtAddress.Location = new System.Drawing.Point(80, 13);
            this._txtAddress.Name = "_txtAddress";
            this._txtAddress.Size = new System.Drawing.Size(200, 21);
            this._txtAddress.TabIndex = 1;
            // 
            // _btnPickVar
            // 
            this._btnPickVar.Location = new System.Drawing.Point(292, 11);
            this._btnPickVar.Name = "_btnPickVar";
            this._btnPickVar.Size = new System.Drawing.Size(64, 24);
            this._btnPickVar.TabIndex = 2;
            this._btnPickVar.Text = "选变量(&V)";
            this._btnPickVar.UseVisualStyleBackColor = true;
            // 
            // _lblName
            // 
            this._lblName.AutoSize = true;
            this._lblName.Location = new System.Drawing.Point(10, 50);
            this._lblName.Name = "_lblName";
            this._lblName.Size = new System.Drawing.Size(64, 12);
            this._lblName.TabIndex = 3;
            this._lblName.Text = "名称(&N):";
            // 
            // _txtName
            // 
            this._txtName.Location = new System.Drawing.Point(80, 47);
            this._txtName.Name = "_txtName";
            this._txtName.Size = new System.Drawing.Size(270, 21);
            this._txtName.TabIndex = 4;
            // 
            // _lblType
            // 
            this._lblType.AutoSize = true;
            this._lblType.Location = new System.Drawing.Point(10, 84);
            this._lblType.Name = "_lblType";
            this._lblType.Size = new System.Drawing.Size(64, 12);
            this._lblType.TabIndex = 5;
            this._lblType.Text = "数字类型(&T):";
            // 
            // _cboType
            // 
            this._cboType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cboType.Location = new System.Drawing.Point(80, 81);
            this._cboType.Name = "_cboType";
            this._cboType.Size = new System.Drawing.Size(170, 20);
            this._cboType.TabIndex = 6;
            // 
            // _lblKind
            // 
            this._lblKind.AutoSize = true;
            this._lblKind.Location = new System.Drawing.Point(10, 118);
            this._lblKind.Name = "_lblKind";
            this._lblKind.Size = new System.Drawing.Size(64, 12);
            this._lblKind.TabIndex = 7;
            this._lblKind.Text = "仿真方式(&K):";
            // 
            // _cboKind
            // 
            this._cboKind.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cboKind.Location = new System.Drawing.Point(80, 115);
            this._cboKind.Name = "_cboKind";
            this._cboKind.Size = new System.Drawing.Size(180, 20);
            this._cboKind.TabIndex = 8;
            // 
            // _lblRange
            // 
            this._lblRange.AutoSize = true;
            this._lblRange.Location = new System.Drawing.Point(10, 152);
            this._lblRange.Name = "_lblRange";
            this._lblRange.Size = new System.Drawing.Size(64, 12);
            this._lblRange.TabIndex = 9;
            this._lblRange.Text = "范围(最小~最大):";
            // 
            // _pnlRange
            // 
            this._pnlRange.Controls.Add(this._txtMin);
            this._pnlRange.Controls.Add(this._lblTilde);
            this._pnlRange.Controls.Add(this._txtMax);
            this._pnlRange.Location = new System.Drawing.Point(80, 149);
            this._pnlRange.Name = "_pnlRange";
            this._pnlRange.Size = new System.Drawing.Size(400, 28);
            this._pnlRange.TabIndex = 10;
            // 
            // _txtMin
            // 
            this._txtMin.Location = new System.Drawing.Point(0, 0);
            this._txtMin.Name = "_txtMin";
            this._txtMin.Size = new System.Drawing.Size(80, 21);
            this._txtMin.TabIndex = 0;
            this._txtMin.Text = "0";
            this._txtMin.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // _lblTilde
            // 
            this._lblTilde.AutoSize = true;
            this._lblTilde.Location = new System.Drawing.Point(82, 2);
            this._lblTilde.Name = "_lblTilde";
            this._lblTilde.Size = new System.Drawing.Size(13, 12);
            this._lblTilde.TabIndex = 1;
            this._lblTilde.Text = "~";
            // 
            // _txtMax
            // 
            this._txtMax.Location = new System.Drawing.Point(96, 0);
            this._txtMax.Name = "_txtMax";
            this._txtMax.Size = new System.Drawing.Size(80, 21);
            this._txtMax.TabIndex = 2;
            this._txtMax.Text = "1";
            this._txtMax.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // _lblPair
            // 
            this._lblPair.AutoSize = true;
            this._lblPair.Location = new System.Drawing.Point(10, 186);
            this._lblPair.Name = "_lblPair";
            this._lblPair.Size = new System.Drawing.Size(64, 12);
            this._lblPair.TabIndex = 11;
            this._lblPair.Text = "间隔(&I):";
            // 
            // _pnlPair
            // 
            this._pnlPair.Controls.Add(this._numInterval);
            this._pnlPair.Controls.Add(this._lblIntervalUnit);
            this._pnlPair.Location = new System.Drawing.Point(80, 183);
            this._pnlPair.Name = "_pnlPair";
            this._pnlPair.Size = new System.Drawing.Size(400, 28);
            this._pnlPair.TabIndex = 12;
            // 
            // _lblFixed
            // 
            this._lblFixed.AutoSize = true;
            this._lblFixed.Location = new System.Drawing.Point(10, 219);
            this._lblFixed.Name = "_lblFixed";
            this._lblFixed.Size = new System.Drawing.Size(64, 12);
            this._lblFixed.TabIndex = 13;
            this._lblFixed.Text = "数值(&G):";
            // 
            // _txtFixed
            // 
            this._txtFixed.Location = new System.Drawing.Point(80, 212);
            this._txtFixed.Name = "_txtFixed";
            this._txtFixed.Size = new System.Drawing.Size(160, 21);
            this._txtFixed.TabIndex = 14;
            this._txtFixed.Text = "0";
            // 
            // _lblStep
            // 
            this._lblStep.AutoSize = true;
            this._lblStep.Location = new System.Drawing.Point(10, 254);
            this._lblStep.Name = "_lblStep";
            this._lblStep.Size = new System.Drawing.Size(64, 12);
            this._lblStep.TabIndex = 15;
            this._lblStep.Text = "步长(&S):";
            // 
            // _txtStep
            // 
            this._txtStep.Location = new System.Drawing.Point(80, 250);
            this._txtStep.Name = "_txtStep";
            this._txtStep.Size = new System.Drawing.Size(100, 21);
            this._txtStep.TabIndex = 16;
            this._txtStep.Text = "1";
            // 
            // _lblTiming
            // 
            this._lblTiming.AutoSize = true;
            this._lblTiming.Location = new System.Drawing.Point(10, 284);
            this._lblTiming.Name = "_lblTiming";
            this._lblTiming.Size = new System.Drawing.Size(64, 12);
            this._lblTiming.TabIndex = 17;
            this._lblTiming.Text = "周期(&P):";
            // 
            // _pnlTiming
            // 
            this._pnlTiming.Controls.Add(this._txtPeriod);
            this._pnlTiming.Controls.Add(this._lblPeriodUnit);
            this._pnlTiming.Location = new System.Drawing.Point(80, 280);
            this._pnlTiming.Name = "_pnlTiming";
            this._pnlTiming.Size = new System.Drawing.Size(400, 28);
            this._pnlTiming.TabIndex = 18;
            // 
            // _txtPeriod
            // 
            this._txtPeriod.Location = new System.Drawing.Point(0, 0);
            this._txtPeriod.Name = "_txtPeriod";
            this._txtPeriod.Size = new System.Drawing.Size(80, 21);
            this._txtPeriod.TabIndex = 0;
            this._txtPeriod.Text = "5";
            // 
            // _lblPeriodUnit
            // 
            this._lblPeriodUnit.AutoSize = true;
            this._lblPeriodUnit.Location = new System.Drawing.Point(86, 4);
            this._lblPeriodUnit.Name = "_lblPeriodUnit";
            this._lblPeriodUnit.Size = new System.Drawing.Size(17, 12);
            this._lblPeriodUnit.TabIndex = 1;
            this._lblPeriodUnit.Text = "秒";
            // 
            // _numInterval
            // 
            this._numInterval.Location = new System.Drawing.Point(0, 0);
            this._numInterval.Maximum = new decimal(new int[] {
            600000,
            0,
            0,
            0});
            this._numInterval.Minimum = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this._numInterval.Name = "_numInterval";
            this._numInterval.Size = new System.Drawing.Size(108, 21);
            this._numInterval.TabIndex = 19;
            this._numInterval.Value = new decimal(new int[] {
            200,
            0,
            0,
            0});
            // 
            // _lblIntervalUnit
            // 
            this._lblIntervalUnit.AutoSize = true;
            this._lblIntervalUnit.Location = new System.Drawing.Point(113, 4);
            this._lblIntervalUnit.Name = "_lblIntervalUnit";
            this._lblIntervalUnit.Size = new System.Drawing.Size(35, 12);
            this._lblIntervalUnit.TabIndex = 20;
            this._lblIntervalUnit.Text = "毫秒";
            // 
            // _lblEnc
            // 
            this._lblEnc.AutoSize = true;
            this._lblEnc.Location = new System.Drawing.Point(10, 318);
            this._lblEnc.Name = "_lblEnc";
            this._lblEnc.Size = new System.Drawing.Size(64, 12);
            this._lblEnc.TabIndex = 21;
            this._lblEnc.Text = "编码(&F):";
            // 
            // _cboEnc
            // 
            this._cboEnc.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cboEnc.Location = new System.Drawing.Point(80, 315);
            this._cboEnc.Name = "_cboEnc";
            this._cboEnc.Size = new System.Drawing.Size(190, 20);
            this._cboEnc.TabIndex = 22;
            // 
            // _lblRemark
            // 
            this._lblRemark.AutoSize = true;
            this._lblRemark.Location = new System.Drawing.Point(10, 352);
            this._lblRemark.Name = "_lblRemark";
            this._lblRemark.Size = new System.Drawing.Size(64, 12);
            this._lblRemark.TabIndex = 23;
            this._lblRemark.Text = "说明(&R):";
            // 
            // _txtRemark
            // 
            this._txtRemark.Location = new System.Drawing.Point(80, 348);
            this._txtRemark.Multiline = true;
            this._txtRemark.Name = "_txtRemark";
            this._txtRemark.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this._txtRemark.Size = new System.Drawing.Size(395, 60);
            this._txtRemark.TabIndex = 24;
            // 
            // _lblCheck
            // 
            this._lblCheck.Location = new System.Drawing.Point(10, 416);
            this._lblCheck.Name = "_lblCheck";
            this._lblCheck.Size = new System.Drawing.Size(470, 36);
            this._lblCheck.TabIndex = 25;
            // 
            // _pnlButtons
            // 
            this._pnlButtons.Controls.Add(this._btnOk);
            this._pnlButtons.Controls.Add(this._btnCancel);
            this._pnlButtons.Location = new System.Drawing.Point(300, 452);
            this._pnlButtons.Name = "_pnlButtons";
            this._pnlButtons.Size = new System.Drawing.Size(180, 40);
            this._pnlButtons.TabIndex = 26;
            // 
            // _btnOk
            // 
            this._btnOk.Location = new System.Drawing.Point(2, 10);
            this._btnOk.Name = "_btnOk";
            this._btnOk.Size = new System.Drawing.Size(80, 26);
            this._btnOk.TabIndex = 0;
            this._btnOk.Text = "确定(&O)";
            this._btnOk.UseVisualStyleBackColor = true;
            // 
            // _btnCancel
            // 
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCancel.Location = new System.Drawing.Point(98, 10);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(80, 26);
            this._btnCancel.TabIndex = 1;
            this._btnCancel.Text = "取消";
            this._btnCancel.UseVisualStyleBackColor = true;
            // 
            // SimRuleDialog
            // 
            this.AcceptButton = this._btnOk;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.CancelButton = this._btnCancel;
            this.ClientSize = new System.Drawing.Size(492, 500);
            this.Controls.Add(this._lblAddress);
            this.Controls.Add(this._txtAddress);
            this.Controls.Add(this._btnPickVar);
            this.Controls.Add(this._lblName);
            this.Controls.Add(this._txtName);
            this.Controls.Add(this._lblType);
            this.Controls.Add(this._cboType);
            this.Controls.Add(this._lblKind);
            this.Controls.Add(this._cboKind);
            this.Controls.Add(this._lblRange);
            this.Controls.Add(this._pnlRange);
            this.Controls.Add(this._lblPair);
            this.Controls.Add(this._pnlPair);
            this.Controls.Add(this._lblFixed);
            this.Controls.Add(this._txtFixed);
            this.Controls.Add(this._lblStep);
            this.Controls.Add(this._txtStep);
            this.Controls.Add(this._lblTiming);
            this.Controls.Add(this._pnlTiming);
            this.Controls.Add(this._lblEnc);
            this.Controls.Add(this._cboEnc);
            this.Controls.Add(this._lblRemark);
            this.Controls.Add(this._txtRemark);
            this.Controls.Add(this._lblCheck);
            this.Controls.Add(this._pnlButtons);
            this.Font = new System.Drawing.Font("宋体", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SimRuleDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "新建预设规则";
            this._pnlRange.ResumeLayout(false);
            this._pnlRange.PerformLayout();
            this._pnlTiming.ResumeLayout(false);
            this._pnlTiming.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._numInterval)).EndInit();
            this._pnlButtons.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
