/*
 * Keeps an in-memory list of simulation rules, shows it in a grid, and lets the user add, edit,
 * delete and reorder rules with toolbar buttons, a double-click or the Delete and Enter keys. Each
 * change goes to the private list first, then Rebuild redraws every row from it, then RaiseChanged
 * tells the host. The host owns the running state: the engine button only raises ToggleEngine, and
 * the host answers by calling SetEngineState, which locks the grid. RefreshRuntime repaints the
 * state cells from each rule's Error or LastValue. Grid row i always shows rule i, and the runtime
 * refresh and reordering depend on that.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 仿真规则编辑器面板：规则列表（只读）+ 添加/编辑/删除/上移/下移 + 分隔 + 启停仿真。
    /// 规则存于内存（宿主提供），仿真启用时实时作用；关闭后恢复原始通讯。
    /// 视觉风格与右侧监视面板统一（分隔条/横向工具栏按钮/自适应表格）。
    /// </summary>
    internal sealed class RuleEditorControl : UserControl
    {
        /// <summary>
        /// A copy made by SetRules. Copying the list keeps the same SimRule objects, so the host
        /// and this control share each rule.
        /// </summary>
        private List<SimRule> _rules = new List<SimRule>();
        public event Action<string> Status;
        /// <summary>
        /// Raised after each add, edit, delete or move, but not by SetRules.
        /// </summary>
        public event Action RulesChanged;
        /// <summary>
        /// Only a request; the grid and buttons change when the host later calls SetEngineState.
        /// </summary>
        public event Action ToggleEngine;

        /// <summary>监视行提供者（软件 PLC 监视列表；嵌入式下无数据）—— 用于“从监视点可视化”添加规则</summary>
        public Func<List<WatchItem>> WatchSource { get; set; }

        public RuleEditorControl()
        {
            // Must run before BindEvents, because the buttons and grid it hooks are created here.
            InitializeComponent();
            BindEvents();
        }

        /// <summary>取当前规则编辑结果</summary>
        public List<SimRule> GetRules() => new List<SimRule>(_rules);

        /// <summary>载入规则（打开工程时由主窗体注入）</summary>
        public void SetRules(List<SimRule> rules)
        {
            // Null gives an empty list. The copy means later changes to the caller's list do not
            // alter the rows.
            _rules = rules == null ? new List<SimRule>() : new List<SimRule>(rules);
            Rebuild();
        }

        private void BindEvents()
        {
            _btnAdd.Click += (s, e) => AddRule();
            _btnEdit.Click += (s, e) => EditRule();
            _btnDelete.Click += (s, e) => DeleteRule();
            _btnUp.Click += (s, e) => MoveRule(-1);
            _btnDown.Click += (s, e) => MoveRule(1);
            _btnEngine.Click += (s, e) => ToggleEngine?.Invoke();
            // Read-only while running, as Grid_KeyDown: a double-click then edits nothing.
            _grid.CellDoubleClick += (s, e) => { if (!_grid.ReadOnly) EditRule(); };
            _grid.SelectionChanged += (s, e) => UpdateMoveButtons();
            _grid.KeyDown += Grid_KeyDown;     // 列表内 Delete/Enter 删除/编辑
        }

        /// <summary>
        /// Clears and re-adds every row, so selection is lost; it selects row 0 and callers that
        /// need another row select it afterwards.
        /// </summary>
        private void Rebuild()
        {
            _grid.Rows.Clear();
            // First pass adds only the row number and placeholders; FillRow then writes each cell
            // by column index.
            for (int i = 0; i < _rules.Count; i++) _grid.Rows.Add(i + 1, "", "", "", "", "", "", "", "", "启用");
            for (int i = 0; i < _rules.Count; i++) FillRow(i, _rules[i]);
            if (_grid.Rows.Count > 0)
            {
                _grid.ClearSelection();
                _grid.Rows[0].Selected = true;
            }
            UpdateMoveButtons();
        }

        /// <summary>
        /// Tag holds the rule so SelectedRule can map a row back to its object; the encoding cell
        /// stays empty unless the type is String.
        /// </summary>
        private void FillRow(int index, SimRule r)
        {
            _grid.Rows[index].Cells[_colName.Index].Value = r.VariableName;
            _grid.Rows[index].Cells[_colAddr.Index].Value = r.Address;
            _grid.Rows[index].Cells[_colKind.Index].Value = r.KindName;
            _grid.Rows[index].Cells[_colEnc.Index].Value = r.DataType == S7DataType.String ? r.GetEncodingLabel() : "";
            _grid.Rows[index].Cells[_colType.Index].Value = S7DataTypes.Name(r.DataType);
            _grid.Rows[index].Cells[_colFixed.Index].Value = r.FixedValue;
            _grid.Rows[index].Cells[_colMin.Index].Value = r.Min;
            _grid.Rows[index].Cells[_colMax.Index].Value = r.Max;
            _grid.Rows[index].Cells[_colStep.Index].Value = r.Step;
            _grid.Rows[index].Cells[_colPeriod.Index].Value = r.PeriodSeconds;
            _grid.Rows[index].Cells[_colState.Index].Value = r.Enabled ? "启用" : "禁用";
            _grid.Rows[index].Tag = r;
        }

        /// <summary>
        /// 刷新各行运行态显示：状态列（启用/禁用 + 最近写入值/错误），仿真运行中生效的规则以绿色文字标出。
        /// </summary>
        public void RefreshRuntime()
        {
            // Indexes rows by rule index, so the row count must equal _rules.Count, as it does
            // after Rebuild.
            for (int i = 0; i < _rules.Count; i++)
            {
                var r = _rules[i];
                string state = r.Enabled ? "启用" : "禁用";
                // Error takes precedence over LastValue: an enabled rule with no error and
                // LastValue "12" shows "启用  12".
                state += "  " + (r.Error ?? r.LastValue);
                _grid.Rows[i].Cells[_colState.Index].Value = state;
                _grid.Rows[i].Cells[_colState.Index].Style.ForeColor = r.Error != null ? Color.Red : Color.Empty;

                // ReadOnly serves as the running flag, so rules are shown green only while the
                // simulation runs.
                if (r.Enabled && _grid.ReadOnly)
                {
                    _grid.Rows[i].Cells[_colName.Index].Style.ForeColor = Color.FromArgb(0x20, 0xA5, 0x6C);
                    _grid.Rows[i].Cells[_colAddr.Index].Style.ForeColor = Color.FromArgb(0x20, 0xA5, 0x6C);
                    _grid.Rows[i].Cells[_colEnc.Index].Style.ForeColor = Color.FromArgb(0x20, 0xA5, 0x6C);
                    _grid.Rows[i].Cells[_colKind.Index].Style.ForeColor = Color.FromArgb(0x20, 0xA5, 0x6C);
                }
                else
                {
                    _grid.Rows[i].Cells[_colName.Index].Style.ForeColor = Color.Empty;
                    _grid.Rows[i].Cells[_colAddr.Index].Style.ForeColor = Color.Empty;
                    _grid.Rows[i].Cells[_colEnc.Index].Style.ForeColor = Color.Empty;
                    _grid.Rows[i].Cells[_colKind.Index].Style.ForeColor = Color.Empty;
                }
            }
        }

        /// <summary>仿真启停：更新启停按钮与状态标签（运行中列表只读、编辑按钮禁用）</summary>
        public void SetEngineState(bool running)
        {
            // The same flag also stops double-click editing, the Delete and Enter keys, and the
            // move buttons.
            _grid.ReadOnly = running;
            _btnAdd.Enabled = _btnEdit.Enabled = _btnDelete.Enabled = !running;
            _btnUp.Enabled = _btnDown.Enabled = !running;
            _lblEngine.ForeColor = running ? Color.FromArgb(0x20, 0xA5, 0x6C) : Color.Gray;
            _lblEngine.Text = running ? "已启用" : "已禁用";
            _btnEngine.Text = running ? "停止仿真" : "启动仿真";

            // 启停瞬间刷新一次运行态
            RefreshRuntime();
        }

        private SimRule SelectedRule()
        {
            // MultiSelect is off, so at most one row is selected; null means no selection.
            if (_grid.SelectedRows.Count == 0) return null;
            return _grid.SelectedRows[0].Tag as SimRule;
        }

        private void AddRule()
        {
            SimRule r;
            // The rule is added only when the dialog returns OK; on cancel nothing is made.
            using (var dlg = SimRuleDialog.Create(null, WatchSource?.Invoke(), _rules))
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                r = dlg.Rule;
            }
            _rules.Add(r);
            Rebuild();
            _grid.ClearSelection();
            // Rebuild selected the first row, so the new last row is selected by hand.
            if (_grid.Rows.Count > 0) _grid.Rows[_grid.Rows.Count - 1].Selected = true;
            RaiseChanged("已添加规则");
        }

        private void EditRule()
        {
            var r = SelectedRule();
            if (r == null) return;
            // The list keeps the same object, so nothing is put back in the list after the dialog
            // closes.
            using (var dlg = SimRuleDialog.Create(r, WatchSource?.Invoke(), _rules))
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            // Runs only when the dialog returned OK; a cancel leaves the rule's output state
            // untouched.
            r.ClearOutput();                 // 允许内外读取变化立即重新决定输出，不被旧循环状态粘住
            Rebuild();
            RaiseChanged("已修改规则");
        }

        private void DeleteRule()
        {
            var r = SelectedRule();
            if (r == null) return;
            if (MessageBox.Show(FindForm(), "确定删除选中的规则？", "删除规则",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            // Removes by reference, so the chosen object is removed even if another rule has the
            // same fields.
            _rules.Remove(r);
            Rebuild();
            RaiseChanged("已删除规则");
        }

        private void MoveRule(int delta)
        {
            // The row index is also the list index. For example, i = 2 with delta -1 swaps rules 2
            // and 1, then reselects row 1.
            int i = _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : -1;
            int j = i + delta;
            // Does nothing when there is no selection or the move would leave the list.
            if (i < 0 || j < 0 || j >= _rules.Count) return;
            var t = _rules[i]; _rules[i] = _rules[j]; _rules[j] = t;
            Rebuild();
            // Rebuild selected row 0, so the moved rule's row is selected again.
            _grid.Rows[j].Selected = true;
            RaiseChanged("调整顺序");
        }

        private void UpdateMoveButtons()
        {
            // With 3 rules and i = 2, Up is enabled and Down is not, since 3 < 3 fails.
            int i = _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : -1;
            _btnUp.Enabled = (i > 0 && !_grid.ReadOnly);
            _btnDown.Enabled = (i >= 0 && i + 1 < _rules.Count && !_grid.ReadOnly);
        }

        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (_grid.ReadOnly) return;            // 运行中只读
            var r = SelectedRule(); if (r == null) return;
            switch (e.KeyCode)
            {
                // Handled is set so the grid does not also act on the key.
                case Keys.Delete: DeleteRule(); e.Handled = true; break;
                case Keys.Enter: EditRule(); e.Handled = true; break;
            }
        }

        #region 事件转发
        /// <summary>
        /// RulesChanged always fires; Status only when text is non-empty.
        /// </summary>
        private void RaiseChanged(string text) { RaiseRulesChanged(); if (!string.IsNullOrEmpty(text)) RaiseStatus(text); }
        private void RaiseStatus(string text) => Status?.Invoke(text);
        private void RaiseRulesChanged() => RulesChanged?.Invoke();
        #endregion

        protected override void Dispose(bool disposing)
        {
            // Child controls are disposed by base.Dispose; components holds only non-control
            // items.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码
        private IContainer components = null;
        private Panel _bar;
        private Button _btnAdd;
        private Button _btnEdit;
        private Button _btnDelete;
        private Button _btnUp;
        private Button _btnDown;
        private Panel _sep;
        private Button _btnEngine;
        private Label _lblEngine;
        private Label _lblTip;
        private DataGridView _grid;
        private DataGridViewTextBoxColumn _colNo;
        private DataGridViewTextBoxColumn _colName;
        private DataGridViewTextBoxColumn _colAddr;
        private DataGridViewTextBoxColumn _colKind;
        private DataGridViewTextBoxColumn _colEnc;
        private DataGridViewTextBoxColumn _colType;
        private DataGridViewTextBoxColumn _colFixed;
        private DataGridViewTextBoxColumn _colMin;
        private DataGridViewTextBoxColumn _colMax;
        private DataGridViewTextBoxColumn _colStep;
        private DataGridViewTextBoxColumn _colPeriod;
        private DataGridViewTextBoxColumn _colState;

        /// <summary>
        /// Layout is suspended while all controls are set up. The bar is added after the grid, so
        /// it docks to the top first and the grid fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            var headerStyle = new DataGridViewCellStyle();
            var cellStyle = new DataGridViewCellStyle();
            _bar = new Panel();
            _btnAdd = new Button();
            _btnEdit = new Button();
            _btnDelete = new Button();
            _btnUp = new Button();
            _btnDown = new Button();
            _sep = new Panel();
            _btnEngine = new Button();
            _lblEngine = new Label();
            _lblTip = new Label();
            _grid = new DataGridView();
            _colNo = new DataGridViewTextBoxColumn();
            _colName = new DataGridViewTextBoxColumn();
            _colAddr = new DataGridViewTextBoxColumn();
            _colKind = new DataGridViewTextBoxColumn();
            _colEnc = new DataGridViewTextBoxColumn();
            _colType = new DataGridViewTextBoxColumn();
            _colFixed = new DataGridViewTextBoxColumn();
            _colMin = new DataGridViewTextBoxColumn();
            _colMax = new DataGridViewTextBoxColumn();
            _colStep = new DataGridViewTextBoxColumn();
            _colPeriod = new DataGridViewTextBoxColumn();
            _colState = new DataGridViewTextBoxColumn();
            _bar.SuspendLayout();
            ((ISupportInitialize)_grid).BeginInit();
            SuspendLayout();
            //
            // _bar
            //
            _bar.BackColor = Color.FromArgb(248, 249, 250);
            _bar.Controls.Add(_lblTip);
            _bar.Controls.Add(_lblEngine);
            _bar.Controls.Add(_btnEngine);
            _bar.Controls.Add(_sep);
            _bar.Controls.Add(_btnDown);
            _bar.Controls.Add(_btnUp);
            _bar.Controls.Add(_btnDelete);
            _bar.Controls.Add(_btnEdit);
            _bar.Controls.Add(_btnAdd);
            _bar.Dock = DockStyle.Top;
            _bar.Location = new Point(0, 0);
            _bar.Name = "_bar";
            _bar.Padding = new Padding(4);
            _bar.Size = new Size(900, 36);
            _bar.TabIndex = 0;
            //
            // _btnAdd
            //
            _btnAdd.FlatAppearance.BorderColor = Color.FromArgb(206, 212, 218);
            _btnAdd.FlatStyle = FlatStyle.Flat;
            _btnAdd.Location = new Point(6, 5);
            _btnAdd.Margin = new Padding(2);
            _btnAdd.Name = "_btnAdd";
            _btnAdd.Size = new Size(64, 26);
            _btnAdd.TabIndex = 0;
            _btnAdd.Text = "添加";
            _btnAdd.UseVisualStyleBackColor = false;
            //
            // _btnEdit
            //
            _btnEdit.FlatAppearance.BorderColor = Color.FromArgb(206, 212, 218);
            _btnEdit.FlatStyle = FlatStyle.Flat;
            _btnEdit.Location = new Point(74, 5);
            _btnEdit.Margin = new Padding(2);
            _btnEdit.Name = "_btnEdit";
            _btnEdit.Size = new Size(64, 26);
            _btnEdit.TabIndex = 1;
            _btnEdit.Text = "编辑";
            _btnEdit.UseVisualStyleBackColor = false;
            //
            // _btnDelete
            //
            _btnDelete.FlatAppearance.BorderColor = Color.FromArgb(206, 212, 218);
            _btnDelete.FlatStyle = FlatStyle.Flat;
            _btnDelete.Location = new Point(142, 5);
            _btnDelete.Margin = new Padding(2);
            _btnDelete.Name = "_btnDelete";
            _btnDelete.Size = new Size(64, 26);
            _btnDelete.TabIndex = 2;
            _btnDelete.Text = "删除";
            _btnDelete.UseVisualStyleBackColor = false;
            //
            // _btnUp
            //
            _btnUp.FlatAppearance.BorderColor = Color.FromArgb(206, 212, 218);
            _btnUp.FlatStyle = FlatStyle.Flat;
            _btnUp.Location = new Point(210, 5);
            _btnUp.Margin = new Padding(2);
            _btnUp.Name = "_btnUp";
            _btnUp.Size = new Size(64, 26);
            _btnUp.TabIndex = 3;
            _btnUp.Text = "上移";
            _btnUp.UseVisualStyleBackColor = false;
            //
            // _btnDown
            //
            _btnDown.FlatAppearance.BorderColor = Color.FromArgb(206, 212, 218);
            _btnDown.FlatStyle = FlatStyle.Flat;
            _btnDown.Location = new Point(278, 5);
            _btnDown.Margin = new Padding(2);
            _btnDown.Name = "_btnDown";
            _btnDown.Size = new Size(64, 26);
            _btnDown.TabIndex = 4;
            _btnDown.Text = "下移";
            _btnDown.UseVisualStyleBackColor = false;
            //
            // _sep
            //
            _sep.BackColor = Color.FromArgb(206, 212, 218);
            _sep.Location = new Point(350, 7);
            _sep.Name = "_sep";
            _sep.Size = new Size(1, 22);
            _sep.TabIndex = 5;
            //
            // _btnEngine
            //
            _btnEngine.FlatAppearance.BorderColor = Color.FromArgb(32, 165, 108);
            _btnEngine.FlatStyle = FlatStyle.Flat;
            _btnEngine.Location = new Point(360, 5);
            _btnEngine.Margin = new Padding(2);
            _btnEngine.Name = "_btnEngine";
            _btnEngine.Size = new Size(88, 26);
            _btnEngine.TabIndex = 6;
            _btnEngine.Text = "启动仿真";
            _btnEngine.UseVisualStyleBackColor = false;
            //
            // _lblEngine
            //
            _lblEngine.AutoSize = true;
            _lblEngine.ForeColor = Color.Gray;
            _lblEngine.Location = new Point(454, 11);
            _lblEngine.Name = "_lblEngine";
            _lblEngine.Size = new Size(44, 17);
            _lblEngine.TabIndex = 7;
            _lblEngine.Text = "已禁用";
            //
            // _lblTip
            //
            _lblTip.AutoSize = true;
            _lblTip.ForeColor = Color.Gray;
            _lblTip.Location = new Point(520, 11);
            _lblTip.Name = "_lblTip";
            _lblTip.Size = new Size(200, 17);
            _lblTip.TabIndex = 8;
            _lblTip.Text = "双击规则编辑，Delete 删除";
            //
            // _grid
            //
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.BackgroundColor = Color.White;
            _grid.BorderStyle = BorderStyle.None;
            _grid.GridColor = Color.FromArgb(233, 236, 239);
            headerStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            headerStyle.Font = Ui.Normal;     // Mono 的单元格样式不继承表格字体
            headerStyle.BackColor = Color.FromArgb(248, 249, 250);
            headerStyle.ForeColor = Color.FromArgb(52, 58, 64);
            headerStyle.SelectionBackColor = Color.FromArgb(248, 249, 250);
            headerStyle.SelectionForeColor = Color.FromArgb(52, 58, 64);
            _grid.ColumnHeadersDefaultCellStyle = headerStyle;
            _grid.ColumnHeadersHeight = 28;
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grid.Columns.AddRange(new DataGridViewColumn[] {
                _colNo, _colName, _colAddr, _colKind, _colEnc, _colType,
                _colFixed, _colMin, _colMax, _colStep, _colPeriod, _colState });
            cellStyle.BackColor = Color.White;
            cellStyle.Font = Ui.Normal;
            cellStyle.ForeColor = Color.FromArgb(52, 58, 64);
            cellStyle.SelectionBackColor = Color.FromArgb(222, 235, 255);
            cellStyle.SelectionForeColor = Color.FromArgb(52, 58, 64);
            _grid.DefaultCellStyle = cellStyle;
            _grid.Dock = DockStyle.Fill;
            _grid.EnableHeadersVisualStyles = false;
            _grid.Location = new Point(0, 36);
            _grid.MultiSelect = false;
            _grid.Name = "_grid";
            _grid.RowHeadersVisible = false;
            _grid.RowTemplate.Height = 24;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.Size = new Size(900, 364);
            _grid.TabIndex = 1;
            //
            // _colNo
            //
            _colNo.HeaderText = "序号";
            _colNo.Name = "_colNo";
            _colNo.ReadOnly = true;
            _colNo.SortMode = DataGridViewColumnSortMode.NotSortable;
            _colNo.Width = 44;
            //
            // _colName
            //
            _colName.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _colName.HeaderText = "名称";
            _colName.MinimumWidth = 100;
            _colName.Name = "_colName";
            _colName.ReadOnly = true;
            _colName.SortMode = DataGridViewColumnSortMode.NotSortable;
            //
            // _colAddr
            //
            _colAddr.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _colAddr.HeaderText = "地址";
            _colAddr.MinimumWidth = 100;
            _colAddr.Name = "_colAddr";
            _colAddr.ReadOnly = true;
            _colAddr.SortMode = DataGridViewColumnSortMode.NotSortable;
            //
            // _colKind
            //
            _colKind.HeaderText = "方式";
            _colKind.Name = "_colKind";
            _colKind.ReadOnly = true;
            _colKind.SortMode = DataGridViewColumnSortMode.NotSortable;
            _colKind.Width = 100;
            //
            // _colEnc
            //
            _colEnc.HeaderText = "编码";
            _colEnc.Name = "_colEnc";
            _colEnc.ReadOnly = true;
            _colEnc.SortMode = DataGridViewColumnSortMode.NotSortable;
            _colEnc.Width = 70;
            //
            // _colType
            //
            _colType.HeaderText = "类型";
            _colType.Name = "_colType";
            _colType.ReadOnly = true;
            _colType.SortMode = DataGridViewColumnSortMode.NotSortable;
            _colType.Width = 70;
            //
            // _colFixed
            //
            _colFixed.HeaderText = "默认值";
            _colFixed.Name = "_colFixed";
            _colFixed.ReadOnly = true;
            _colFixed.SortMode = DataGridViewColumnSortMode.NotSortable;
            _colFixed.Width = 70;
            //
            // _colMin
            //
            _colMin.HeaderText = "最小值";
            _colMin.Name = "_colMin";
            _colMin.ReadOnly = true;
            _colMin.SortMode = DataGridViewColumnSortMode.NotSortable;
            _colMin.Width = 70;
            //
            // _colMax
            //
            _colMax.HeaderText = "最大值";
            _colMax.Name = "_colMax";
            _colMax.ReadOnly = true;
            _colMax.SortMode = DataGridViewColumnSortMode.NotSortable;
            _colMax.Width = 70;
            //
            // _colStep
            //
            _colStep.HeaderText = "步长";
            _colStep.Name = "_colStep";
            _colStep.ReadOnly = true;
            _colStep.SortMode = DataGridViewColumnSortMode.NotSortable;
            _colStep.Width = 60;
            //
            // _colPeriod
            //
            _colPeriod.HeaderText = "周期(秒)";
            _colPeriod.Name = "_colPeriod";
            _colPeriod.ReadOnly = true;
            _colPeriod.SortMode = DataGridViewColumnSortMode.NotSortable;
            _colPeriod.Width = 70;
            //
            // _colState
            //
            _colState.HeaderText = "状态";
            _colState.Name = "_colState";
            _colState.ReadOnly = true;
            _colState.SortMode = DataGridViewColumnSortMode.NotSortable;
            _colState.Width = 140;
            //
            // RuleEditorControl
            //
            Controls.Add(_grid);
            Controls.Add(_bar);
            Name = "RuleEditorControl";
            Size = new Size(900, 400);
            _bar.ResumeLayout(false);
            _bar.PerformLayout();
            ((ISupportInitialize)_grid).EndInit();
            ResumeLayout(false);
        }
        #endregion
    }
}
