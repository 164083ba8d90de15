/*
 * A Windows Forms control for editing a PLC logic program. It hosts a ladder editor, a hidden SCL
 * text editor with syntax highlighting and a completion popup, and a side panel with compile
 * diagnostics and a variable grid. Each compile goes through the ladder editor's Compile. A
 * successful result is loaded into a PlcRuntime, and error entries are kept parallel to the
 * diagnostics list. Host setup is Init (creates the runtime), then LoadProgram, SetExternalVars
 * and SetOccupiedKeys. StartRun always recompiles before it starts the runtime. While running, a
 * UI timer refreshes the variable values and ladder states.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    internal sealed partial class LogicEditorControl : UserControl
    {
        // 按钮启停态颜色
        private static readonly Color ToggleRun = Color.FromArgb(38, 145, 100);   // 运行(绿)
        private static readonly Color ToggleStop = Color.FromArgb(108, 117, 132);  // 停止(灰)
        private static readonly Color ToggleMonitor = Color.FromArgb(42, 108, 178);  // 监控(蓝)
        // 未激活时统一的水晶底色/前景(与工具栏保存/仿真控制同风格)
        private static readonly Color ToggleOffFore = Color.FromArgb(70, 80, 95);
        /// <summary>
        /// Together with ToggleOffFore, ToggleOffBorderOff and ToggleFontOff, this is the inactive
        /// look that ApplyStateButton applies when a button is switched off.
        /// </summary>
        private static readonly Color ToggleOffBackOff = Color.FromArgb(243, 246, 249);
        private static readonly Color ToggleOffBorder = Color.FromArgb(220, 226, 234);
        private static readonly Color ToggleOffBorderOff = Color.FromArgb(232, 237, 243);
        private static readonly Font ToggleFontOff = new Font("微软雅黑", 9f, FontStyle.Regular);
        private static readonly Font ToggleFontOn = new Font("微软雅黑", 9f, FontStyle.Bold);
        // 激活态水晶色(与工具栏 HsStyle.BtnSave/BtnGo/BtnStop 同耦合)
        private static readonly Color MonitorOnBack = Color.FromArgb(228, 238, 252);
        private static readonly Color RunOnBack = Color.FromArgb(230, 246, 238);
        private static readonly Color RunOnFore = Color.FromArgb(22, 104, 70);
        private static readonly Color StopOnBack = Color.FromArgb(238, 241, 246);
        private static readonly Color StopOnFore = Color.FromArgb(70, 80, 95);
        private static readonly Color MonitorOnFore = Color.FromArgb(28, 62, 120);
        /// <summary>
        /// Both monitor icons stay null until EnsureMonitorIcons first runs. Before that,
        /// ApplyMonitorButton assigns a null image, so the button shows only its text.
        /// </summary>
        private Image _monIconOn;
        private Image _monIconOff;
        private PlcRuntime _runtime;
        /// <summary>
        /// Created in InitializeComponent with a 500 ms interval. StartRun starts it, and StopRun
        /// and Shutdown stop it. Each tick rebuilds the variable grid and refreshes the ladder's
        /// active states.
        /// </summary>
        private System.Windows.Forms.Timer _highlightTimer;
        private volatile bool _shuttingDown;
        /// <summary>
        /// _errorLines and _errorBlocks are filled from the same error sequence, so index i in each
        /// matches item i of _lstErrors. When there are no errors, the list holds a single
        /// placeholder while both lists stay empty.
        /// </summary>
        private readonly List<int> _errorLines = new List<int>();
        private readonly List<string> _errorBlocks = new List<string>();
        /// <summary>
        /// Addresses used elsewhere, compared case-insensitively. They are replaced as a whole by
        /// SetOccupiedKeys and read by CountConflicts and the grid's conflict colouring.
        /// </summary>
        private readonly HashSet<string> _occupiedKeys = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        private List<WatchItem> _watchItems = new List<WatchItem>();
        /// <summary>
        /// Stays null until SetExternalVars runs. It holds only the watch items that LogicVar.From
        /// could convert.
        /// </summary>
        private List<LogicVar> _external;
        /// <summary>
        /// Result of the last Compile. SetExternalVars and SetOccupiedKeys recompile only while
        /// this is true, and the VariableCreated handler clears it temporarily.
        /// </summary>
        private bool _compiled;
        /// <summary>
        /// True only inside LoadProgram, where it makes RaiseSourceChanged skip SourceChanged for
        /// every change made during the load.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set while Highlight rewrites selection and formatting. While it is true, the TextChanged
        /// handler does not re-enter Highlight and ShowCompletion returns without doing anything.
        /// </summary>
        private bool _highlighting;
        private string _lastHighlightText;
        private bool _monitoring;
        private bool _sideFolded;
        public event Action<string> Status;
        public event Action SourceChanged;
        public event Action<WatchItem> VariableAdded;
        // SCL 智能补全候选下拉（代码编辑开启时显示，键盘选用）
        private SclCompletionPopup _tip;
        private List<SclCompletionItem> _tipPool;
        /// <summary>
        /// Starts as true so the first ShowCompletion builds the pool. It is set again after any
        /// text change or new external variables.
        /// </summary>
        private bool _tipPoolDirty = true;
        /// <summary>
        /// IntelliSense switch. It is false by default, so ShowCompletion does nothing until
        /// SetIntelliSense(true) is called.
        /// </summary>
        private bool _autoTip;
        private bool _inserting;          // 程序化插入补全中(抑制变更事件触发再弹出)
        /// <summary>
        /// StartRun invokes this with true and StopRun with false, with no null check, so the host
        /// assigns it before either runs. RequestScanInterval is null-checked and receives the new
        /// scan value in ms on each change.
        /// </summary>
        public Action<bool> RequestRun;
        public Action<int> RequestScanInterval;

        private Panel _bar;
        private ComboBox _cboMode;
        private Button _btnCompile;
        private Button _btnRun;
        private Button _btnStop;
        private Button _btnMonitor;
        private Label _lblScan;
        private NumericUpDown _numScan;
        private Label _lblState;
        private Panel _sclPanel;
        private RichTextBox _txtSource;
        private Panel _side;
        private Label _lblErr;
        private ListBox _lstErrors;
        private Label _lblVars;
        private DataGridView _gridVars;
        private DataGridViewTextBoxColumn _colName;
        private DataGridViewTextBoxColumn _colAddr;
        private DataGridViewTextBoxColumn _colType;
        private DataGridViewTextBoxColumn _colValue;
        private Label _lblRuntime;
        private Button _btnFold;
        private Label _lblFoldTip;
        private Panel _ladderPanel;
        private LadderEditorControl _ladder;

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// InitializeComponent must come first because BindEvents attaches handlers to the controls
        /// it creates.
        /// </summary>
        public LogicEditorControl()
        {
            InitializeComponent();
            BindEvents();
        }

        // ---------------- 资源释放(各 SclDesigner tab 都源自本控件) ----------------
        public void Shutdown()
        {
            // Each step has its own try so a failure in one does not skip the next. Nulling
            // _runtime afterwards makes IsLogicRunning false and turns any later StopRun into a
            // no-op.
            _shuttingDown = true;
            try { if (_highlightTimer != null) _highlightTimer.Stop(); } catch { }
            try { StopRun(); } catch { }
            _runtime = null;
        }

        public void Init(PlcMemory memory)
        {
            // Until Init runs, Compile still reports diagnostics but loads no program, and
            // StartRun returns after compiling.
            _runtime = new PlcRuntime(memory);
            _ladder.SetRuntime(_runtime);
        }

        public PlcRuntime GetRuntime() { return _runtime; }

        #region 公共 API

        public string GetSource() => _txtSource.Text;

        /// <summary>梯形图视图 JSON（供状态 JSON 保存）。</summary>
        public string GetLadderJson() => _ladder.SaveJson();
        /// <summary>
        /// Truncates the decimal control value, which the control keeps within 1 to 10000.
        /// </summary>
        public int GetScanIntervalMs() => (int)_numScan.Value;
        public int GetMode() => _cboMode.SelectedIndex; // 保留 API；块模式下无意义
        public bool IsMonitoring() => _monitoring;
        public bool IsLogicRunning() => _runtime != null && _runtime.IsRunning;

        public void LoadProgram(string source, int scanMs, bool autoRun, string ladderJson, int mode, bool monitoring)
        {
            _loading = true;
            // Clamped to the control's range before assignment, for example scanMs 0 becomes 1 and
            // 20000 becomes 10000. The assignment raises ValueChanged, which forwards the value
            // through RequestScanInterval.
            _numScan.Value = Math.Max(_numScan.Minimum, Math.Min(_numScan.Maximum, scanMs));

            _monitoring = monitoring;
            ApplyMonitorButton(monitoring);
            if (monitoring) EnsureMonitorIcons(); // 启动即显示正确图标

            // Cleared before the new text and ladder arrive, so a failed Compile below leaves it
            // false.
            _compiled = false;
            _txtSource.Text = source ?? "";
            // Mode 1 selects index 1 and any other value selects 0. ApplyMode shows the ladder
            // panel either way.
            _cboMode.SelectedIndex = mode == 1 ? 1 : 0;
            _ladder.LoadLadderJson(ladderJson);
            Compile(false);
            // StartRun compiles a second time. Without a runtime, nothing is started.
            if (autoRun && _runtime != null) StartRun();
            SetMonitoring(monitoring);
            // 梯形图视图元素着色(进入视图时刷新 1 次)
            if (_ladder != null) _ladder.RefreshActiveStates();
            _loading = false;
        }

        public void SetExternalVars(List<WatchItem> items)
        {
            // Takes a copy of the host's list, so later changes to the host list are not seen
            // here. Null becomes an empty list.
            _watchItems = items != null ? new List<WatchItem>(items) : new List<WatchItem>();
            _external = new List<LogicVar>();
            foreach (var w in _watchItems)
            {
                var v = LogicVar.From(w);
                if (v != null) _external.Add(v);
            }
            // The ladder gets every watch item, including those LogicVar.From rejected.
            _ladder.SetExternalVars(_watchItems);
            _tipPoolDirty = true;
            RebuildVarGrid();
            // 自动编译：地址表/外部变量变化后立即重编译
            if (_compiled) Compile(false);
        }

        /// <summary>传入外部已占用地址，供变量行同 key 冲突标记。
        /// 外部已用名单(按变更去抖：相同则不重做 UI/编译)</summary>
        public void SetOccupiedKeys(List<string> keys)
        {
            // Duplicates collapse, and keys differing only in case count as one. For example, an
            // old set {MW10} and a new list ["mw10", "MW10"] compare as the same, so the method
            // returns without touching the grid or recompiling.
            var set = new HashSet<string>(
                keys ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            bool same = set.Count == _occupiedKeys.Count;
            if (same) foreach (var k in set) if (!_occupiedKeys.Contains(k)) { same = false; break; }
            if (same) return;
            _occupiedKeys.Clear();
            foreach (var k in set) _occupiedKeys.Add(k);
            RebuildVarGrid();
            if (_compiled) Compile(false);
        }

        public void Stop()
        {
            StopRun();
        }

        /// <summary>外部(暂停/继续/仿真器重启)变更运行态后,刷新按钮/状态灯/监控禁用 + T 预设表。</summary>
        public void RefreshRuntime()
        {
            SyncToggleButtons();
            RebuildVarGrid();
        }

        #endregion

        #region 侧边折叠
        private void ToggleSideFold() { SetSideFolded(!_sideFolded); }

        /// <summary>
        /// Both views toggle the side panel. The ladder view also queues RestoreViewState through
        /// BeginInvoke, so it runs after the pending layout has resized the fill area.
        /// </summary>
        private void ApplySideFold()
        {
            if (_ladderPanel.Visible)
            {
                // 梯形图视图：折叠侧栏释放窗口，让出空间给图
                _side.Visible = !_sideFolded;
                // Dock 边界随折叠态变更，Fill 控件的 ClientSize
                // 在一次 Layout 后尚未稳定;延后到下一轮 Layout 后重算视图位置。
                _ladder.BeginInvoke((Action)(() => _ladder.RestoreViewState()));
            }
            else
            {
                // SCL 视图：正常折叠侧栏
                _side.Visible = !_sideFolded;
            }
        }

        public bool SideFolded { get { return _sideFolded; } }

        public void SetSideFolded(bool folded)
        {
            _sideFolded = folded;
            _btnFold.Text = folded ? "展开" : "收起";
            ApplySideFold();
        }
        #endregion

        #region 智能补全（SCL Intellisense）

        private void BindEvents()
        {
            _btnCompile.Click += (_, __) => Compile(true);
            _btnRun.Click += (_, __) => StartRun();
            _btnStop.Click += (_, __) => StopRun();
            _btnMonitor.Click += (_, __) => { SetMonitoring(!_monitoring); };
            _cboMode.SelectedIndexChanged += (_, __) => ApplyMode();
            // The pool is marked stale on every edit. The popup is refreshed only if it is already
            // open, because ShowCompletion(false) never opens it.
            _txtSource.TextChanged += (_, __) => { _tipPoolDirty = true; if (!_highlighting) { Highlight(); } if (_tip != null && _tip.Visible) ShowCompletion(false); RaiseSourceChanged(); };
            _ladder.Changed += RaiseSourceChanged;
            // 新变量先于其操作数写入元件：宿主随之 SetExternalVars 时不自动重编译
            _ladder.VariableCreated += w => { var h = VariableAdded; bool c = _compiled; _compiled = false; if (h != null) h(w); _compiled = c; };
            _txtSource.KeyDown += TxtSource_KeyDown;
            _txtSource.Leave += TxtSource_Leave;
            _numScan.ValueChanged += (_, __) => { var h = RequestScanInterval; if (h != null) h((int)_numScan.Value); };
            _lstErrors.DoubleClick += (_, __) => JumpToSelectedError();
            _btnFold.Click += (_, __) => ToggleSideFold();
            // 运行中刷新变量值与能流
            _highlightTimer.Tick += (_, __) => { RebuildVarGrid(); _ladder.RefreshActiveStates(); };
        }

        private void TxtSource_KeyDown(object sender, KeyEventArgs e)
        {
            // While the popup is open, navigation keys go to it. Enter or Tab with no selected
            // item falls through and reaches the text box as usual.
            if (_tip != null && _tip.Visible)
            {
                switch (e.KeyCode)
                {
                    case Keys.Up: _tip.MoveSelection(-1); e.SuppressKeyPress = true; return;
                    case Keys.Down: _tip.MoveSelection(1); e.SuppressKeyPress = true; return;
                    case Keys.Enter:
                    case Keys.Tab:
                        var it = _tip.SelectedItem;
                        if (it != null) { AcceptCompletion(it); e.SuppressKeyPress = true; return; }
                        break;
                    case Keys.Escape: HideTip(); e.SuppressKeyPress = true; return;
                }
            }
            // Ctrl+Space is checked even while the popup is open, and it forces a fresh query at
            // the caret.
            if (e.Control && e.KeyCode == Keys.Space) { ShowCompletion(true); e.SuppressKeyPress = true; }
        }

        private void TxtSource_Leave(object sender, EventArgs e) { /* 失焦不收起(可点补全列表) */ }

        #region 补全开关（IntelliSense）
        /// <summary>外部(设置管理界面保存应用)同步补全开关时调用。</summary>
        public bool IsIntelliSenseEnabled() { return _autoTip; }

        public void SetIntelliSense(bool on)
        {
            _autoTip = on;
            // Turning completion off also closes a popup that is open.
            if (!on) HideTip();
        }
        #endregion

        #region 补全实现
        private void ShowCompletion(bool force)
        {
            if (!IsIntelliSenseEnabled()) return;
            if (_highlighting || _inserting) return;
            // The pool is built lazily and rebuilt after the text or the external variables change
            // (the text's declared names are part of it).
            string text = _txtSource.Text ?? "";
            // Build receives the current text, so the pool is rebuilt after edits and not only
            // after the external variables change.
            if (_tipPool == null || _tipPoolDirty)
            {
                _tipPool = SclCompletion.Build(_external, text);
                _tipPoolDirty = false;
            }
            int pos = _txtSource.SelectionStart, start;
            // Inside a comment or string, items is null, which the next branch treats like an
            // empty result.
            var items = SclCompletion.IsInCommentOrString(text, pos) ? null
                : SclCompletion.Query(_tipPool, SclCompletion.CurrentWord(text, pos, out start), 12);

            // 无候选：仅在显式请求(Ctrl+Space / 手动触发)时才隐藏；
            // 自动触发时保留已有列表，避免打字过程中闪烁消失
            if (items == null || items.Count == 0)
            {
                // A forced request with no matches always closes the popup. An automatic refresh
                // with no matches keeps an open list, for example while a word is still being
                // typed.
                if (force || _tip == null || !_tip.Visible) HideTip();
                return;
            }

            // 单一下拉：Ctrl+Space 强制场景必须显示(复用/新建均可见)；
            // 自动触发仅在列表已显示时刷新
            if (!force && (_tip == null || !_tip.Visible)) return;

            if (_tip == null)
            {
                // Created once and parented to _sclPanel so that ShowItems places it in panel
                // coordinates. Accepted is wired only here, once.
                _tip = new SclCompletionPopup();
                _tip.Accepted += Tip_Accepted;
                _sclPanel.Controls.Add(_tip);
            }
            // 锚定在编辑区内：光标行下方，放不下时翻到行上方
            _tip.ShowItems(items, _txtSource.GetPositionFromCharIndex(pos), _sclPanel.ClientSize, _txtSource.Font.Height);
        }
        #endregion

        private void AcceptCompletion(SclCompletionItem item)
        {
            HideTip();
            string orig = _txtSource.Text ?? "";
            int caret = _txtSource.SelectionStart, start;
            // Recomputes the word start at the current caret. Text from start up to the caret is
            // replaced, and anything after the caret is kept.
            SclCompletion.CurrentWord(orig, caret, out start);
            string text = orig.Substring(0, start) + item.Insert + orig.Substring(caret);
            // Replacing Text raises TextChanged, which re-runs Highlight and SourceChanged. The
            // caret goes after the inserted word, moved by its CaretOffset.
            _txtSource.Text = text;
            // Example: "x := Mot" with the caret at 8 gives start 5. Inserting "Motor" with
            // CaretOffset 0 gives "x := Motor" and caret 5 + 5 + 0 = 10.
            _txtSource.SelectionStart = start + item.Insert.Length + item.CaretOffset;
            _txtSource.Focus();
        }

        private void Tip_Accepted(SclCompletionItem item)
        {
            AcceptCompletion(item);
        }

        #endregion

        #region 私有

        private void HideTip()
        {
            // The popup is only hidden and later reused.
            if (_tip != null && _tip.Visible) _tip.CloseTip();
        }

        #region 变更通知（供宿主 自动保存/自动编译）

        private void RaiseSourceChanged()
        {
            // The handler is copied to a local before the null check and the call.
            if (_loading) return;
            var h = SourceChanged;
            if (h != null) h();
        }

        private void RaiseStatus(string text)
        {
            var h = Status;
            if (h != null) h(text);
        }

        private void ApplyMode()
        {
            // block is fixed at true, so the SCL panel stays hidden and the ladder panel shown
            // whatever index the combo holds.
            bool block = true;
            _sclPanel.Visible = !block;
            _ladderPanel.Visible = block;
            // 侧栏折叠同步按当前视图重算
            ApplySideFold();
        }

        public void SetMonitoring(bool on)
        {
            // _monitoring is set first, and the icons are built, because ApplyMonitorButton picks
            // the icon from the field, not from the argument.
            _monitoring = on;
            if (on) EnsureMonitorIcons();
            ApplyMonitorButton(on);
            _ladder.SetMonitoringMode(on);
            RebuildVarGrid();
        }
        #endregion

        #region 编译 / 运行

        private void CompileAll(bool notify, bool compact = false)
        {
            // 块模型直接由画布编译
            Compile(notify, compact);
        }

        /// <summary>
        /// The ladder editor compiles its project through LsCompiler with the external variables.
        /// A program without errors goes to the runtime. Returns r.Success, which also becomes
        /// _compiled.
        /// </summary>
        private bool Compile(bool notify, bool compact = false)
        {
            // On failure, the runtime keeps whatever program it had before. Without a runtime,
            // only the diagnostics and the grid are updated.
            LogicCompileResult r = _ladder.Compile();
            if (r.Success && _runtime != null) _runtime.SetLadderProgram(r.Program);
            // Both lists are rebuilt even on success, when they become empty.
            _errorLines.Clear(); _errorLines.AddRange(r.Errors.Select(e => e.Line));
            _errorBlocks.Clear(); _errorBlocks.AddRange(r.Errors.Select(e => e.BlockName));
            _compiled = r.Success;
            ShowDiagnostics(r);
            UpdateStateLabel(IsLogicRunning(), null);
            RebuildVarGrid();
            if (r.Success && notify) RaiseStatus("编译成功");
            return r.Success;
        }
        private void ShowDiagnostics(LogicCompileResult r)
        {
            _lstErrors.Items.Clear();
            // Items are the error objects themselves, so the ListBox shows each one through its
            // ToString.
            foreach (var e in r.Errors)
                _lstErrors.Items.Add(e);
            if (_lstErrors.Items.Count == 0)
                _lstErrors.Items.Add("编译通过(无错误)");
        }

        private void StartRun()
        {
            // 启动/重启必重编译:保证块内容/端口/地址表为当前,启动即最新
            if (!Compile(false)) { RaiseStatus("编译出错，无法启动运行"); return; }
            // Compile runs first, and a failure aborts before the runtime is touched. Start resets
            // both the error and the scan count.
            if (_runtime == null) return;
            // Start runs only after a successful compile has loaded the current program.
            _runtime.Start();
            RequestRun(true);
            SyncToggleButtons();
            if (_highlightTimer != null) _highlightTimer.Start();
            RaiseStatus("运行中");
        }

        private void StopRun()
        {
            // Without a runtime, stopping does nothing at all, including the status text. The
            // runtime's error is left in place.
            if (_runtime == null) return;
            // The runtime is stopped first, then the host is told, then the timer stops so no tick
            // refreshes a stopped runtime.
            _runtime.Stop();
            RequestRun(false);
            if (_highlightTimer != null) _highlightTimer.Stop();
            SyncToggleButtons();
            UpdateStateLabel(false, null);
            RaiseStatus("已停止");
        }
        #endregion

        #region 运行态 UI（启停/监控按钮 + 状态）
        // 运行/停止/监控互斥;监控仅在停止时可切换。

        private void SyncToggleButtons()
        {
            // Reads the running state once and uses it for the button colours, the monitor lock
            // and the state label.
            bool running = IsLogicRunning();
            // 运行/监控 互斥: 运行->运行绿; 监控->监控蓝; 非互斥->都灰。
            ApplyRunStopButtons(running);
            // Monitoring can be toggled only while the logic is stopped.
            _btnMonitor.Enabled = !running; // 监控仅在停止时可切换
            // 监控图标/按钮状态由 SetMonitoring(ApplyMonitorButton) 维护,
            // 这里不再回调 SetMonitoring, 避免反馈。
            _lblState.Visible = running; // 仅运行时显示
            UpdateStateLabel(running, null);
            _ladder.RefreshActiveStates();
        }

        private void ApplyMonitorButton(bool on)
        {
            // 图标仅镜像状态(_monitoring 即显示状态),不回写 SetMonitoring, 避免反馈循环。
            _btnMonitor.Image = _monitoring ? _monIconOn : _monIconOff;
            // 状态样式(水晶按钮: 激活态高亮,取消激活=恢复默认背景/文字)
            ApplyStateButton(_btnMonitor, on, MonitorOnBack, ToggleMonitor, MonitorOnFore);
        }

        // 自绘监控图标(关: 圆+斜线; 开: 圆+多弧波)。
        private void EnsureMonitorIcons()
        {
            // Both bitmaps are created together, so checking one is enough. They are 24 by 24 and
            // drawn with the monitor foreground colour.
            if (_monIconOff != null) return;
            const int s = 24;
            _monIconOff = new Bitmap(s, s);
            _monIconOn = new Bitmap(s, s);
            using (var g1 = Graphics.FromImage(_monIconOff))
            using (var p = new Pen(MonitorOnFore, 2.2f))
            {
                p.StartCap = p.EndCap = LineCap.Round;
                g1.SmoothingMode = SmoothingMode.AntiAlias;
                g1.DrawArc(p, 6, 6, 12, 12, 0, 360);      // 圆圈
                g1.DrawLine(p, 6, 18, 18, 6);             // 斜线(关闭)
            }
            using (var g2 = Graphics.FromImage(_monIconOn))
            using (var p = new Pen(MonitorOnFore, 2.2f))
            {
                p.StartCap = p.EndCap = LineCap.Round;
                g2.SmoothingMode = SmoothingMode.AntiAlias;
                g2.DrawArc(p, 6, 6, 12, 12, 0, 360);      // 圆圈
                g2.DrawArc(p, 11, 11, 7, 7, -45, 90);     // 内弧
                g2.DrawArc(p, 16, 16, 9, 9, -30, 60);     // 外弧
            }
        }

        // 运行/停止 样式:"绿色用于运行状态、灰色用于停止状态"
        private void ApplyRunStopButtons(bool running)
        {
            // Backgrounds stay fixed, and only the text colours follow the running state.
            _btnRun.Text = "运行"; _btnRun.BackColor = RunOnBack;
            _btnRun.ForeColor = running ? RunOnFore : ToggleOffFore;
            _btnStop.Text = "停止"; _btnStop.BackColor = StopOnBack;
            _btnStop.ForeColor = running ? StopOnFore : ToggleOffFore;
        }

        // 状态按钮样式（配色协议：激活态与工具栏 HsStyle.BtnSave/BtnGo/BtnStop 一致）
        private static void ApplyStateButton(
            Button b, bool on, Color onBack, Color onBorder, Color onFore)
        {
            // The hover colour is set to the back colour, so the flat button does not change
            // colour under the mouse.
            if (on)
            {
                b.BackColor = onBack;
                b.ForeColor = onFore;
                b.FlatAppearance.BorderColor = onBorder;
                b.FlatAppearance.MouseOverBackColor = onBack;
                b.Font = ToggleFontOn;
            }
            else
            {
                b.BackColor = ToggleOffBackOff;
                b.ForeColor = ToggleOffFore;
                b.FlatAppearance.BorderColor = ToggleOffBorderOff;
                b.FlatAppearance.MouseOverBackColor = ToggleOffBackOff;
                b.Font = ToggleFontOff;
            }
        }

        private void UpdateStateLabel(bool running, string error)
        {
            // InitializeComponent calls this before _lblRuntime is created, so this check returns
            // early then. Neither argument is read, and the text depends only on the conflict
            // count.
            if (_lblRuntime == null) return;
            int conflicts = CountConflicts();
            _lblRuntime.Text = conflicts > 0
                ? "运行时: 冲突 " + conflicts + " 个(块)"
                : "运行时: 无冲突";
        }
        #endregion

        #region 监控变量（地址表/外部变量）
        private int CountConflicts()
        {
            // Addresses the program uses that other users of memory (SetOccupiedKeys) also use.
            return _runtime != null ? _runtime.GetAddressKeys().Count(k => _occupiedKeys.Contains(k)) : 0;
        }

        /// <summary>
        /// Result order is program variables in program order, then external variables with new
        /// keys. On a shared key, an external variable overwrites address, symbol and type. Keys
        /// compare case-insensitively.
        /// </summary>
        private List<LogicVar> GetMonitorVars()
        {
            // 监控: 始终显示全部变量 = 内部(Program VarBlocks) + 外部(地址表)
            var byKey = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
            var internalVars = new List<LogicVar>();

            // 内部变量 = 运行时程序的 Vars
            if (_runtime != null) CollectProgramVars(_runtime.GetLadderProgram(), byKey, internalVars);

            // 外部变量(地址表)覆盖同 key 地址；新增的外部变量补入内部列表末尾
            if (_external != null)
            {
                // On a shared key, the Name and Comment of the program variable are kept. The
                // object changed is the copy in byKey, which is also the one in internalVars, so
                // the result shows the merge. A new external variable is added by reference, not
                // copied.
                foreach (var e in _external)
                {
                    LogicVar ex;
                    if (byKey.TryGetValue(e.Key, out ex))
                    {
                        ex.Address = e.Address; ex.Symbol = e.Symbol; ex.Type = e.Type;
                    }
                    else
                    {
                        byKey[e.Key] = e;
                        internalVars.Add(e);
                    }
                }
            }

            return internalVars;
        }

        // 收集 Program.Vars
        private static void CollectProgramVars(
            LogicProgram p, Dictionary<string, LogicVar> byKey, List<LogicVar> internalVars)
        {
            // The first occurrence of a key fixes its position. A later duplicate only replaces
            // the symbol when its own is non-empty. Null variables are skipped; each is copied, so
            // external variables overwrite the copy, not the program.
            if (p == null || p.Vars == null) return;
            // A variable with no Key uses its Name as the key.
            foreach (var v in p.Vars)
            {
                if (v == null) continue;
                var lv = new LogicVar { Name = v.Name, Address = v.Address, Type = v.Type, Key = v.Key ?? v.Name, Symbol = v.Symbol, Comment = v.Comment };
                LogicVar exist;
                if (byKey.TryGetValue(lv.Key, out exist))
                {
                    exist.Symbol = string.IsNullOrEmpty(lv.Symbol) ? exist.Symbol : lv.Symbol;
                    lv = exist;
                }
                else
                {
                    byKey[lv.Key] = lv;
                    internalVars.Add(lv);
                }
            }
        }

        private void RebuildVarGrid()
        {
            // Returns if the grid has not been created yet.
            if (_gridVars == null) return;

            // 监控: 仅监控变量网格(运行中保投影,停止后保持最后一次投影)
            RebuildVarGrid(GetMonitorVars());
        }

        private void RebuildVarGrid(List<LogicVar> monitor)
        {
            // The current row index and horizontal scroll are saved because Rows.Clear resets
            // both.
            int sel = (_gridVars.CurrentRow != null ? _gridVars.CurrentRow.Index : -1);
            int hscroll = _gridVars.HorizontalScrollingOffset;

            _gridVars.SuspendLayout();
            try
            {
                _gridVars.Rows.Clear();
                bool running = IsLogicRunning();
                // Values are shown only while running, from the runtime's variables by key.
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Values come from the runtime only while it runs. Otherwise every value cell
                // stays blank, and so does any key the runtime does not report.
                if (running) foreach (var sv in _runtime.GetVariables()) values[sv.Key] = sv.Value;

                for (int i = 0; i < monitor.Count; i++)
                {
                    LogicVar v = monitor[i];
                    string cell;
                    values.TryGetValue(v.Key, out cell);
                    // The name column shows Symbol when it is non-empty and falls back to Name.
                    _gridVars.Rows.Add(string.IsNullOrEmpty(v.Symbol) ? v.Name : v.Symbol, v.AddressText, v.TypeName, cell);
                    // 同地址另有使用者(仿真规则)：标为冲突
                    if (_occupiedKeys.Contains(v.Key))
                    {
                        _gridVars.Rows[_gridVars.Rows.Count - 1].DefaultCellStyle.BackColor = Color.FromArgb(255, 241, 242);
                        _gridVars.Rows[_gridVars.Rows.Count - 1].DefaultCellStyle.ForeColor = Ui.Danger;
                    }
                }

                // The selection is restored by row index, not by variable, so after rows shift it
                // lands on whatever row now holds that index.
                if (sel >= 0 && sel < _gridVars.Rows.Count)
                    _gridVars.CurrentCell = _gridVars.Rows[sel].Cells[0];
                // Clamped to the scrollable width. Example: columns 424 px wide, display 300 px
                // and a saved offset of 200 give min(200, 124) = 124.
                _gridVars.HorizontalScrollingOffset = Math.Min(hscroll,
                    Math.Max(0, _gridVars.Columns.GetColumnsWidth(DataGridViewElementStates.Visible)
                                     - _gridVars.DisplayRectangle.Width));
            }
            finally { _gridVars.ResumeLayout(false); }
        }

        private void JumpToSelectedError()
        {
            int idx = _lstErrors.SelectedIndex;
            // When only the placeholder item is listed, _errorLines is empty, so double-clicking
            // it does nothing.
            if (idx < 0 || idx >= _errorLines.Count) return;
            // 梯形图视图:跳转到诊断所在的块
            if (_ladder != null && idx < _errorBlocks.Count)
            {
                // The status is raised only when the block name is non-empty and ShowBlock reports
                // that it found the block.
                if (!string.IsNullOrEmpty(_errorBlocks[idx]) && _ladder.ShowBlock(_errorBlocks[idx]))
                    RaiseStatus("已定位: " + _errorBlocks[idx]);
            }
        }
        #endregion

        #region 错误列表绘制

        private void ErrList_MeasureItem(object sender, MeasureItemEventArgs e)
        {
            // Each item is the font height plus 28 px tall.
            e.ItemHeight = _lstErrors.Font.Height + 28;
        }
        #endregion

        #region 语法高亮
        private void Highlight()
        {
            // Every call re-formats the whole text, resetting its colour and font, then
            // italicising comments, then restoring the user's selection. The _highlighting flag
            // covers the whole operation.
            _highlighting = true;
            var savedStart = _txtSource.SelectionStart;
            var savedLen = _txtSource.SelectionLength;
            string orig = _txtSource.Text;

            _txtSource.Multiline = true;
            _txtSource.SelectionStart = 0;
            _txtSource.SelectionLength = orig.Length;
            _txtSource.SelectionColor = ColorTranslator.FromHtml("#24292f");
            _txtSource.SelectionFont = _txtSource.Font;
            _txtSource.SelectionLength = 0;

            _lastHighlightText = orig;

            // 注释斜体
            ColorizeComments(_txtSource, orig);

            // 恢复原选区
            _txtSource.SelectionStart = savedStart;
            _txtSource.SelectionLength = savedLen;

            _highlighting = false;
        }

        private static void ColorizeComments(RichTextBox rtb, string text)
        {
            var re = System.Text.RegularExpressions.Regex.Matches(text, @"//.*?$|/\*.*?\*/|\{.*?\}",
                System.Text.RegularExpressions.RegexOptions.Multiline);
            foreach (System.Text.RegularExpressions.Match m in re)
            {
                rtb.Select(m.Index, m.Length);
                rtb.SelectionFont = new Font(rtb.Font, FontStyle.Italic);
            }
        }
        #endregion

        #region 界面来自设计器
        /// <summary>
        /// Controls are added to the form last-to-dock-first. _bar, added last, takes the top edge,
        /// _side takes the right edge, and the fill panels take the rest. In the side panel,
        /// _lblErr sits above _lstErrors, which sits above _lblVars, and the grid fills what
        /// remains.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(244, 246, 250);
            Margin = new Padding(0);
            Font = new Font("微软雅黑", 9f, FontStyle.Regular);

            // 模式切换框
            // 按钮条从左到右排列(块条在梯形图编辑器里)
            _bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 38,
                WrapContents = false,
                Padding = new Padding(6, 4, 0, 0)
            };
            _cboMode = new ComboBox
            {
                Location = new Point(8, 8),
                Size = new Size(150, 22),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Popup,
                ForeColor = Color.FromArgb(50, 62, 80),
                BackColor = Color.White,
                Visible = false
            };
            _cboMode.Items.AddRange(new object[] { "指令表", "梯形图" });
            _bar.Controls.Add(_cboMode);
            _btnCompile = new Button
            {
                Text = "编译",
                Location = new Point(10, 6),
                Size = new Size(64, 24),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(243, 246, 249),
                ForeColor = Color.FromArgb(70, 80, 95),
                AutoSize = true,
                MinimumSize = new Size(64, 24),
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                TabStop = false,
                UseVisualStyleBackColor = false
            };
            _btnCompile.FlatAppearance.BorderColor = Color.FromArgb(188, 198, 212);
            _btnCompile.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            _bar.Controls.Add(_btnCompile);
            _btnRun = new Button
            {
                Text = "运行",
                Location = new Point(78, 7),
                Size = new Size(64, 24),
                FlatStyle = FlatStyle.Flat,
                AutoSize = true,
                MinimumSize = new Size(64, 24),
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                TabStop = false,
                UseVisualStyleBackColor = false
            };
            _btnRun.BackColor = Color.FromArgb(243, 246, 249);
            _btnRun.ForeColor = Color.FromArgb(70, 80, 95);
            _btnRun.FlatAppearance.BorderColor = Color.FromArgb(188, 198, 212);
            _btnRun.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            _bar.Controls.Add(_btnRun);
            _btnStop = new Button
            {
                Text = "停止",
                Location = new Point(130, 7),
                Size = new Size(64, 24),
                FlatStyle = FlatStyle.Flat,
                AutoSize = true,
                MinimumSize = new Size(64, 24),
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                TabStop = false,
                UseVisualStyleBackColor = false
            };
            _btnStop.BackColor = Color.FromArgb(243, 246, 249);
            _btnStop.ForeColor = Color.FromArgb(70, 80, 95);
            _btnStop.FlatAppearance.BorderColor = Color.FromArgb(188, 198, 212);
            _btnStop.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            _bar.Controls.Add(_btnStop);

            _btnMonitor = new Button
            {
                Text = "监控",
                Location = new Point(182, 7),
                Size = new Size(64, 24),
                FlatStyle = FlatStyle.Flat,
                AutoSize = true,
                MinimumSize = new Size(64, 24),
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                TabStop = false,
                UseVisualStyleBackColor = false
            };
            _btnMonitor.BackColor = Color.FromArgb(243, 246, 249);
            _btnMonitor.ForeColor = Color.FromArgb(70, 80, 95);
            _btnMonitor.FlatAppearance.BorderColor = Color.FromArgb(188, 198, 212);
            _btnMonitor.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            _btnMonitor.FlatAppearance.MouseOverBackColor = Color.FromArgb(228, 238, 252);
            // 运行时动态图标(关: 圆+斜线; 开: 圆+多弧波)
            _bar.Controls.Add(_btnMonitor);

            _lblScan = new Label
            {
                Text = "",
                Location = new Point(4, 10),
                ForeColor = Color.FromArgb(90, 100, 120),
                AutoSize = true
            };
            _bar.Controls.Add(_lblScan);
            _numScan = new NumericUpDown
            {
                Location = new Point(58, 10),
                Size = new Size(64, 24),
                Minimum = 1,
                Maximum = 10000,
                Value = 100
            };
            _bar.Controls.Add(_numScan);
            _lblState = new Label
            {
                Text = "",
                Location = new Point(325, 10),
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold)
            };
            _bar.Controls.Add(_lblState);


            _sclPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Margin = new Padding(0),
                Visible = false
            };
            _txtSource = new RichTextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 10f, FontStyle.Regular),
                AcceptsTab = true,
                WordWrap = false,
                DetectUrls = false
            };
            _sclPanel.Controls.Add(_txtSource);

            _ladderPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Margin = new Padding(0)
            };

            _ladder = new LadderEditorControl
            {
                Dock = DockStyle.Fill
            };
            _ladder.OnCompile += Compile;
            _ladderPanel.Controls.Add(_ladder);

            _side = new Panel
            {
                Dock = DockStyle.Right,
                Width = 360,
                BackColor = Color.White,
                Padding = new Padding(20, 10, 10, 10)
            };

            _lstErrors = new ListBox
            {
                Height = 116,
                Dock = DockStyle.Top,
                Font = new Font("Consolas", 9f, FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle
            };
            _gridVars = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.FromArgb(249, 250, 252),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                ScrollBars = ScrollBars.Both,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BorderStyle = BorderStyle.FixedSingle
            };
            _gridVars.Columns.Add(_colName = new DataGridViewTextBoxColumn { Name = "colName", HeaderText = "变量", ReadOnly = true });
            _gridVars.Columns.Add(_colAddr = new DataGridViewTextBoxColumn { Name = "colAddr", HeaderText = "地址", ReadOnly = true, Width = 96 });
            _gridVars.Columns.Add(_colType = new DataGridViewTextBoxColumn { Name = "colType", HeaderText = "类型", ReadOnly = true, Width = 88 });
            _gridVars.Columns.Add(_colValue = new DataGridViewTextBoxColumn
            {
                Name = "colValue",
                HeaderText = "T 值",
                ReadOnly = true,      // 只读监控格
                Width = 120
            });
            _lblVars = new Label
            {
                Text = "监控变量(20/20)",
                Height = 26,
                Dock = DockStyle.Top,
                Font = new Font("微软雅黑", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 62, 80),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _lblErr = new Label
            {
                Text = "编译结果",
                Height = 26,
                Dock = DockStyle.Top,
                Font = new Font("微软雅黑", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 62, 80),
                TextAlign = ContentAlignment.MiddleLeft
            };

            _side.Controls.Add(_gridVars);
            _side.Controls.Add(_lblVars);
            _side.Controls.Add(_lstErrors);
            _side.Controls.Add(_lblErr);

            UpdateStateLabel(false, null);

            // 折叠/展开 + 说明
            _btnFold = new Button
            {
                Text = "收起",
                Location = new Point(2, 7),
                Size = new Size(64, 24),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(243, 246, 249),
                ForeColor = Color.FromArgb(70, 80, 95),
                AutoSize = true,
                MinimumSize = new Size(64, 24),
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                TabStop = false,
                UseVisualStyleBackColor = false
            };
            _btnFold.FlatAppearance.BorderColor = Color.FromArgb(188, 198, 212);
            _bar.Controls.Add(_btnFold);
            _lblFoldTip = new Label
            {
                Text = "",
                Location = new Point(72, 10),
                AutoSize = true,
                ForeColor = Color.FromArgb(90, 100, 120)
            };
            _bar.Controls.Add(_lblFoldTip);

            _lblRuntime = new Label { Height = 1, Visible = false };

            _lstErrors.MeasureItem += ErrList_MeasureItem;
            _highlightTimer = new System.Windows.Forms.Timer { Interval = 500 };

            Controls.Add(_ladderPanel);
            Controls.Add(_sclPanel);
            Controls.Add(_side);
            Controls.Add(_bar);
            ResumeLayout(true);
        }
        #endregion
        #endregion
    }
}
