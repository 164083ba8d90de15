/*
 * A WinForms control that edits a PLC program held in an LsProject: ladder rungs and SCL text in
 * sections, OB/FB/FC blocks, and the member tables of data blocks, all shown on one scrolling
 * canvas panel. Edits change the project objects in place and then call Commit, which serialises
 * the whole project to JSON, stores the previous snapshot for undo and re-lays the canvas; Undo
 * and Redo deserialise those snapshots back into a new project. Painting and mouse hits share one
 * path: LayoutView computes section and rung geometry, Cells turns it into selectable rectangles,
 * and both Canvas_Paint and HitTest walk that list. The selection lives in the _sel* fields,
 * packed into a CellRef by Sel and unpacked by Select, while _editBlock and _editDb decide whether
 * the main sections, a block's sections or a data block table is shown. The host supplies watch
 * items, a runtime and the monitoring mode, and hears back through Changed, BlockListChanged,
 * VariableCreated and OnCompile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    internal sealed class LadderEditorControl : UserControl
    {
        /// <summary>
        /// A 1x1 bitmap and its Graphics, created on first use by AnnoG, give LayoutView a surface
        /// for measuring SCL line widths outside any paint event; both are static and shared by
        /// every instance of the control.
        /// </summary>
        private static Graphics _annoG;
        private static Bitmap _annoBmp;

        /// <summary>
        /// Palette by role: CLive colours energised wires and symbols while monitoring, CUnsup and
        /// CUnsupBg mark empty operands and unsupported boxes, CLibBg and CLibText mark library
        /// calls such as TON, and CHeadBgActive marks the active section header, the selected table
        /// row and button hover.
        /// </summary>
        private static readonly Color CBg = Color.FromArgb(244, 246, 248);
        private static readonly Color CLine = Color.FromArgb(227, 231, 236);
        private static readonly Color CWire = Color.FromArgb(151, 161, 176);
        private static readonly Color CLive = Color.FromArgb(22, 163, 74);
        private static readonly Color CSym = Color.FromArgb(75, 85, 99);
        private static readonly Color CLabel = Color.FromArgb(55, 65, 81);
        private static readonly Color CSub = Color.FromArgb(138, 148, 162);
        private static readonly Color CNum = Color.FromArgb(154, 163, 175);
        private static readonly Color CAccent = Color.FromArgb(37, 99, 235);
        private static readonly Color CHeadBg = Color.FromArgb(233, 236, 240);
        private static readonly Color CHeadBgActive = Color.FromArgb(216, 231, 252);
        private static readonly Color CHeadLine = Color.FromArgb(211, 217, 226);
        private static readonly Color CHeadText = Color.FromArgb(43, 52, 68);
        private static readonly Color CRail = Color.FromArgb(112, 124, 141);
        private static readonly Color CUnsup = Color.FromArgb(190, 55, 50);
        private static readonly Color CUnsupBg = Color.FromArgb(255, 241, 242);
        private static readonly Color CLibBg = Color.FromArgb(244, 246, 249);
        private static readonly Color CLibText = Color.FromArgb(120, 132, 148);

        /// <summary>
        /// Fonts by role: FLbl for the comparison operator, FNot for the small letters inside
        /// contacts and coils, FSub for hint text, FNum for rung and line numbers, FTitle for
        /// section and box titles, FChip for the LAD/SCL tag, FAddr and FAddr2 for operand names
        /// and their addresses, FTiny for box pins and comparison data types, FUi for buttons,
        /// labels and the data block table.
        /// </summary>
        private static readonly Font FLbl = new Font("", 9f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FNot = new Font("", 6f, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font FSub = new Font("", 8f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FNum = new Font("", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FUi = new Font("", 9f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FTitle = new Font("", 9.5f, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font FChip = new Font("", 7.5f, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font FAddr = new Font("", 9f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FAddr2 = new Font("", 7.5f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FTiny = new Font("", 7f, FontStyle.Regular, GraphicsUnit.Point);

        private static readonly StringFormat Center = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        /// <summary>
        /// Operand labels stay on one line and are cut with an ellipsis, so a long name cannot
        /// spill over the neighbouring cell; the 96-pixel cell width is the limit.
        /// </summary>
        private static readonly StringFormat AddrFmt = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap,
            Trimming = StringTrimming.EllipsisCharacter
        };
        private static readonly StringFormat PinLeft = new StringFormat
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Center
        };
        private static readonly StringFormat PinRight = new StringFormat
        {
            Alignment = StringAlignment.Far,
            LineAlignment = StringAlignment.Center
        };

        /// <summary>
        /// _project is the whole document being edited. _watchItems and _external come from
        /// SetExternalVars and grow when the address dialog creates a variable; _runtime and
        /// _probes feed the live colours while monitoring.
        /// </summary>
        private LsProject _project;
        private List<WatchItem> _watchItems;
        private List<LogicVar> _external;
        private PlcRuntime _runtime;
        private Dictionary<string, double> _probes;
        private bool _monitoring;
        private ContextMenuStrip _cmpMenu;
        /// <summary>
        /// One inline SCL editor serves the whole canvas: _sclHost holds the line-number gutter and
        /// the rich text box and is moved over the code area of _sclInlineSec, the section being
        /// edited (null when the editor is closed). _sclInlineLines is the editor's current line
        /// count and sets that section's height in LayoutView.
        /// </summary>
        private Panel _sclHost;
        private Panel _sclGutter;
        private RichTextBox _sclInline;
        private ContextMenuStrip _sclMenu;
        private LsSection _sclInlineSec;
        private int _sclInlineLines;
        /// <summary>
        /// Set while SizeCanvas runs; a SizeCanvas call that arrives during that time returns at
        /// once instead of laying out again.
        /// </summary>
        private bool _sizingCanvas;
        /// <summary>
        /// Folded sections, held by object reference, so the set is cleared whenever the project
        /// objects are replaced by a load, an undo or a redo.
        /// </summary>
        private readonly HashSet<LsSection> _folded = new HashSet<LsSection>();

        private static readonly Font SclEditFont = new Font("", 10f);
        /// <summary>
        /// Height of one SCL line: the font height rounded up plus one, never below 15 pixels.
        /// LayoutView sizes code areas by it and PaintScl steps its painted lines by it.
        /// </summary>
        private static readonly int SclLineH = Math.Max(15, (int)Math.Ceiling(SclEditFont.GetHeight()) + 1);

        /// <summary>
        /// _running, _scanCount and _message are written by the runtime's GetStatus in
        /// RefreshActiveStates and read when painting and in the status line.
        /// </summary>
        private bool _running;
        private long _scanCount;
        private string _message;
        /// <summary>
        /// The selection, one field per CellRef member, with -1 meaning "not set". _selR is the
        /// rung within section _selSection, _selNode an index into that rung's Nodes(), _selB the
        /// row within a parallel stage, _selSpan/_selSpanItem a span contact, and
        /// _selCondOf/_selCondIdx/_selCondItem a condition contact given by output index, condition
        /// stage and row.
        /// </summary>
        private int _selR;
        private int _selB;
        private int _selNode;
        private int _selSection;
        private int _selSpan;
        private int _selSpanItem;
        private int _selCondOf;
        private int _selCondIdx;
        private int _selCondItem;
        private bool _selWholeRung;
        /// <summary>
        /// Cells picked with Ctrl-click; AddBranch reads them to span stages and DeleteSelection
        /// deletes them together with the current cell.
        /// </summary>
        private readonly List<CellRef> _multiSel = new List<CellRef>();
        /// <summary>
        /// Whole-project JSON snapshots. _lastJson is the state on screen: Commit compares the new
        /// JSON with it and pushes it to _undo when they differ, and Restore moves it to the
        /// opposite list.
        /// </summary>
        private readonly List<string> _undo = new List<string>();
        private readonly List<string> _redo = new List<string>();
        private string _lastJson;

        public event Action Changed;
        public event Action<WatchItem> VariableCreated;

        private static readonly string[] SclNoSemiTail = new string[]
        {
            "", "", "", "", "", "", "", "", "", "",
            "", "", "", "", "", "", "", "", "", "",
            "", "", "", "", "", "", "", "", "", "",
            "", "", "", "", ""
        };

        /// <summary>
        /// Toolbar bitmaps keyed by the key passed to ToolBtn; static, so each icon is drawn once
        /// for all instances.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> IconCache = new Dictionary<string, Bitmap>(StringComparer.Ordinal);

        /// <summary>
        /// The view being edited: with _editBlock set the block's sections are shown, with _editDb
        /// set the data block table, and with both null the project's own sections. AddBlock,
        /// SelectBlock and Restore set at most one of them.
        /// </summary>
        private LsBlock _editBlock;
        /// <summary>
        /// True while FillBlockBar refills the combo box, so the selection changes it makes do not
        /// run SelectBlock.
        /// </summary>
        private bool _blockLoading;
        private LsDataBlock _editDb;
        /// <summary>
        /// Index into _dbRowCache of the selected table row, or -1.
        /// </summary>
        private int _dbSelRow;
        /// <summary>
        /// _dbFold holds keys of collapsed section and STRUCT rows, which are expanded by default;
        /// _dbOpen holds keys of opened arrays, which are collapsed by default. Neither is part of
        /// the project, so folding is not an undo step.
        /// </summary>
        private readonly HashSet<string> _dbFold = new HashSet<string>();
        private readonly HashSet<string> _dbOpen = new HashSet<string>();
        /// <summary>
        /// Flat list of visible table rows, rebuilt by SizeCanvas and read by PaintDb, DbHit and
        /// the member commands.
        /// </summary>
        private List<DbRow> _dbRowCache;
        /// <summary>
        /// Section that the section-bar commands act on; ClearSelection leaves it alone, so those
        /// commands keep a target after the cell selection is dropped.
        /// </summary>
        private int _activeSection;

        public event Action BlockListChanged;

        /// <summary>
        /// Source and destination types of the last conversion chosen from the compare menu, set by
        /// InsertConv.
        /// </summary>
        private string _convSrc;
        private string _convDst;

        /// <summary>
        /// Widths of the six table columns in DbHeads order; DbTableW sums them to 708, and DbHit
        /// walks them to find the column under the mouse.
        /// </summary>
        private static readonly int[] DbColW = new int[] { 36, 244, 164, 64, 114, 86 };
        private static readonly StringFormat DbCellFmt = new StringFormat
        {
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
            LineAlignment = StringAlignment.Near
        };
        private static readonly StringFormat DbNumFmt = new StringFormat
        {
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
            LineAlignment = StringAlignment.Near,
            Alignment = StringAlignment.Far
        };

        private IContainer components;
        private Panel _top;
        private Panel _sepTop1;
        private Panel _sepTop2;
        private Panel _sepBot1;
        private Panel _status;
        private Panel _work;
        private Panel _editor;
        private Panel _canvasHost;
        private Panel _canvas;
        private ToolTip _tips;
        private Button _btnNO;
        private Button _btnNC;
        private Button _btnNOT;
        private Button _btnRTrig;
        private Button _btnFTrig;
        private Button _btnWIRE;
        private Button _btnCOIL;
        private Button _btnSET;
        private Button _btnRST;
        private Button _btnTON;
        private Button _btnTOF;
        private Button _btnCTU;
        private Button _btnCTD;
        private Button _btnCmpMore;
        private Button _btnAddRung;
        private Button _btnAddBranch;
        private Button _btnDelBranch;
        private Button _btnDelete;
        private ComboBox _cboBlock;
        private Button _btnAddBlock;
        private Button _btnDelBlock;
        private Button _btnCALL;
        private Button _btnAddSec;
        private Button _btnAddSclSec;
        private Button _btnDelSec;
        private Button _btnSecUp;
        private Button _btnSecDown;
        private Button _btnSecLang;
        private Label _lblStatus;
        private Label _lblMsg;
        private Panel _sectionBar;

        // 布局尺寸：编号列、行高、元件格宽、功能框宽、区段标题高、行首留白（地址标签）
        private const int NumW = 44;
        /// <summary>
        /// The first stage starts at RailL + 12 = 62. A rung's main wire lies TopPad = 36 below the
        /// rung's top, and operand labels are drawn from 40 pixels above each wire; rows of
        /// parallel contacts and outputs step down by RowH.
        /// </summary>
        private const int RailL = 50;
        private const int RowH = 60;
        private const int CellW = 96;
        private const int BoxW = 124;
        private const int HeadH = 26;
        private const int TopPad = 36;
        private const int DbRowH = 24;

        /// <summary>
        /// The control starts on a blank project (LsProject.CreateBlank) until LoadLadderJson is
        /// called.
        /// </summary>
        public LadderEditorControl()
        {
            // BindEvents must follow InitializeComponent because it hooks controls created there;
            // LoadLadderJson(null) then builds the block bar and sizes the canvas for the blank
            // project.
            InitializeComponent();
            BindEvents();
            LoadLadderJson(null);
        }

        #region 公共 API

        /// <summary>F7：请求宿主编译（宿主的 Compile(notify, compact)）。</summary>
        public event Func<bool, bool, bool> OnCompile;

        /// <summary>
        /// Returns the live project object, not a copy.
        /// </summary>
        public LsProject Project { get { return _project; } }

        /// <summary>工程 JSON；撤销/重做快照同此格式。</summary>
        public string SaveJson() { return JsonConvert.SerializeObject(_project); }

        /// <summary>载入工程 JSON；空或损坏时为空白工程。撤销/重做清空，回到主块。</summary>
        public void LoadLadderJson(string json)
        {
            // A parse error is caught and treated like no input; a result without Sections is
            // replaced too, because CurSections returns Sections for the main block.
            LsProject p = null;
            if (!string.IsNullOrEmpty(json))
                try { p = JsonConvert.DeserializeObject<LsProject>(json); } catch (Exception) { p = null; }
            if (p == null || p.Sections == null) p = LsProject.CreateBlank();
            _project = p;
            // Each block is normalised once here; Restore later normalises only the block being
            // edited.
            if (_project.Blocks != null) foreach (var b in _project.Blocks) b.NormalizeSections();
            _undo.Clear(); _redo.Clear();
            // _lastJson is taken from the loaded object, not from the input text, so the first
            // Commit compares against the same serialised form and a load by itself is never an
            // undo step.
            _lastJson = SaveJson();
            _editBlock = null; _editDb = null;
            _folded.Clear();
            // CloseScl(false) hides the inline editor without a Commit: the section it pointed to
            // belongs to the project just replaced.
            ClearSelection();
            CloseScl(false);
            FillBlockBar();
            SizeCanvas();
        }

        /// <summary>操作数的候选（监控表条目）与编译用的外部变量。</summary>
        public void SetExternalVars(List<WatchItem> items)
        {
            // The list is copied, so variables PickAddress creates go into this copy; the host
            // learns of them through VariableCreated.
            _watchItems = items != null ? new List<WatchItem>(items) : new List<WatchItem>();
            _external = ExternalVars.FromWatchItems(_watchItems);
            _canvas.Invalidate();
        }

        /// <summary>监控读取能流探针与运行状态的运行时。</summary>
        public void SetRuntime(PlcRuntime runtime) { _runtime = runtime; RefreshActiveStates(); }

        public LogicCompileResult Compile()
        {
            // Compiles the in-memory project, including edits not yet saved by the host, against
            // the variables built from the watch items; an empty list is used when SetExternalVars
            // has not been called.
            return LsCompiler.Compile(_project, _external ?? new List<LogicVar>());
        }

        public void SetMonitoringMode(bool on)
        {
            // With monitoring off the probe values are dropped, and PaintRung's rail test
            // (_monitoring && _running) is false, so every wire and symbol is painted in the idle
            // colours.
            _monitoring = on;
            if (!on) _probes = null;
            RefreshActiveStates();
        }

        /// <summary>读运行时的状态与（监控时）能流探针，刷新状态行与画布。</summary>
        public void RefreshActiveStates()
        {
            // Without a runtime the last status and message are kept and shown again.
            if (_runtime != null)
            {
                double lastMs;
                _runtime.GetStatus(out _running, out _scanCount, out lastMs, out _message);
                // Probes are fetched only while monitoring; otherwise the table is null and Flow
                // reports every key as off.
                _probes = _monitoring ? _runtime.GetProbes() : null;
            }
            _lblStatus.Text = (_running ? "运行中  扫描 " + _scanCount + " 次" : "已停止") + (_monitoring ? "  ·  监控" : "");
            _lblStatus.ForeColor = _running ? CLive : CSub;
            // A non-empty runtime message is shown as an error on every refresh, replacing
            // whatever message the editor showed.
            if (!string.IsNullOrEmpty(_message)) ShowMsg(_message, true);
            _canvas.Invalidate();
        }

        /// <summary>切换到名为 name 的块（主块或 OB/FB/FC）；没有这个块时返回 false。</summary>
        public bool ShowBlock(string name)
        {
            // Combo item 0 is the main block and item i + 1 is Blocks[i], so a name not among the
            // blocks (i = -1) that matches the main label selects item 0. Data blocks are not
            // searched. Example: Blocks [FB1, FC1] and name "fc1" give i = 1, item 2.
            int i = _project.Blocks == null ? -1 : _project.Blocks.FindIndex(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0 && !string.Equals(name, _project.MainLabel(), StringComparison.OrdinalIgnoreCase)) return false;
            // Setting SelectedIndex raises SelectedIndexChanged, which switches the view through
            // SelectBlock.
            _cboBlock.SelectedIndex = i + 1;
            return true;
        }

        /// <summary>视图尺寸变化后重排画布与行内 SCL 编辑框。</summary>
        public void RestoreViewState()
        {
            SizeCanvas();
            PlaceScl();
        }

        #endregion

        #region 撤销 / 重做

        /// <summary>
        /// Called after every edit. The snapshot before the edit goes to _undo and the redo list is
        /// cleared; an edit that leaves the JSON unchanged records nothing.
        /// </summary>
        private void Commit()
        {
            // Even when nothing changed, SizeCanvas re-lays and repaints, so a selection set just
            // before Commit appears on screen.
            string json = SaveJson();
            if (json == _lastJson) { SizeCanvas(); return; }
            // The snapshot pushed is the state before the edit; any new edit drops the redo
            // history.
            _undo.Add(_lastJson);
            _redo.Clear();
            _lastJson = json;
            SizeCanvas();
            RaiseChanged();
        }

        private void Undo() { Restore(_undo, _redo, "已撤销"); }
        private void Redo() { Restore(_redo, _undo, "已重做"); }

        private void Restore(List<string> from, List<string> to, string text)
        {
            // An open inline editor is committed first, so its typed text becomes an undo step of
            // its own before snapshots are swapped; with the source list empty nothing else
            // happens.
            CloseScl(true);
            if (from.Count == 0) return;
            // The state on screen moves to the opposite list. Example: _undo [A, B] with C shown;
            // Undo leaves _undo [A], _redo [C] and shows B, and Redo brings C back.
            to.Add(_lastJson);
            _lastJson = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            // The block or data block being edited is found again by name in the restored project.
            string block = _editBlock != null ? _editBlock.Name : null, db = _editDb != null ? _editDb.Name : null;
            // A new project object replaces the old one, so every reference held into it is stale;
            // that is why the edited block, data block, folds and selection are all looked up
            // again or cleared below.
            _project = JsonConvert.DeserializeObject<LsProject>(_lastJson);
            // A block missing from the restored state, for instance after undoing its creation,
            // leaves _editBlock null and the view falls back to the main block.
            _editBlock = block == null || _project.Blocks == null ? null : _project.Blocks.Find(b => b.Name == block);
            _editDb = db == null || _project.DataBlocks == null ? null : _project.DataBlocks.Find(d => d.Name == db);
            if (_editBlock != null) _editBlock.NormalizeSections();
            _folded.Clear();
            ClearSelection();
            FillBlockBar();
            SizeCanvas();
            ShowMsg(text, false);
            // BlockListChanged fires on every undo or redo, since the restored snapshot may add or
            // remove blocks.
            RaiseBlockListChanged();
            RaiseChanged();
        }

        private void RaiseChanged() { var h = Changed; if (h != null) h(); }

        private void ShowMsg(string text, bool error)
        {
            _lblMsg.Text = text;
            _lblMsg.ForeColor = error ? CUnsup : CLabel;
        }

        #endregion

        #region 块条（OB/FB/FC 与数据块）

        /// <summary>
        /// Item 0 is the main block (the project's own sections), then the blocks, then the data
        /// blocks; the selection follows _editBlock/_editDb.
        /// </summary>
        private void FillBlockBar()
        {
            // _blockLoading keeps the Items.Clear and SelectedIndex changes below from running
            // SelectBlock, which would reset the selection and close the SCL editor.
            _blockLoading = true;
            _cboBlock.Items.Clear();
            _cboBlock.Items.Add(_project.MainLabel() + "  [OB]");
            int sel = 0;
            if (_project.Blocks != null)
                foreach (var b in _project.Blocks)
                {
                    // sel is the index the item is about to get, matched by reference. Example:
                    // Blocks [FB1, FC1] and DataBlocks [DB1] with DB1 edited give items main, FB1,
                    // FC1, DB1 and sel 3; an edited object not in the lists leaves item 0.
                    if (b == _editBlock) sel = _cboBlock.Items.Count;
                    _cboBlock.Items.Add(b.Name + "  [" + b.Type + "]");
                }
            if (_project.DataBlocks != null)
                foreach (var d in _project.DataBlocks)
                {
                    if (d == _editDb) sel = _cboBlock.Items.Count;
                    _cboBlock.Items.Add(d.Name + "  [DB" + d.Number + "]");
                }
            _cboBlock.SelectedIndex = sel;
            _blockLoading = false;
            ApplyMode();
        }

        private void SelectBlock(int index)
        {
            if (_blockLoading || index < 0) return;
            CloseScl(true);
            // Inverse of FillBlockBar's order: with nb blocks, items 1..nb are blocks and anything
            // above is a data block. Example: two blocks, item 3 selects DataBlocks[0]; item 0
            // sets both to null, the main view.
            int nb = _project.Blocks == null ? 0 : _project.Blocks.Count;
            _editBlock = index >= 1 && index <= nb ? _project.Blocks[index - 1] : null;
            _editDb = index > nb ? _project.DataBlocks[index - 1 - nb] : null;
            // The table row and the cell selection are cleared because their indices refer to the
            // previous view.
            _dbSelRow = -1;
            ClearSelection();
            ApplyMode();
            SizeCanvas();
        }

        /// <summary>数据块视图下梯形图与区段按钮不可用。</summary>
        private void ApplyMode()
        {
            // While a data block is shown every top-bar button except add and delete block, and
            // every section-bar button, is disabled; the combo box is not a Button and stays
            // usable.
            bool lad = _editDb == null;
            foreach (Control c in _top.Controls)
                if (c is Button && c != _btnAddBlock && c != _btnDelBlock) c.Enabled = lad;
            foreach (Control c in _sectionBar.Controls) c.Enabled = lad;
            // Delete block is off on item 0, the main block.
            _btnDelBlock.Enabled = _cboBlock.SelectedIndex > 0;
        }

        private void ShowAddBlockMenu()
        {
            var m = new ContextMenuStrip();
            m.Items.Add("OB 组织块", null, (s, e) => AddBlock("OB"));
            m.Items.Add("FB 功能块", null, (s, e) => AddBlock("FB"));
            m.Items.Add("FC 功能", null, (s, e) => AddBlock("FC"));
            m.Items.Add("DB 数据块", null, (s, e) => AddBlock("DB"));
            m.Show(_btnAddBlock, new Point(0, _btnAddBlock.Height));
        }

        /// <summary>
        /// The new block gets the next free number of its type and a default name such as FB2,
        /// which the user may change; a name already used by a block or data block is refused.
        /// </summary>
        private void AddBlock(string type)
        {
            // The loop skips numbers whose default name is taken by any block or data block, and
            // numbers already used by the same kind. Example: FB1 and FB2 exist and a data block
            // is named FB3; type FB gives num 4 and the name FB4.
            int num = 1;
            while (BlockNameUsed(type + num) || (type == "DB" ? _project.DataBlocks != null && _project.DataBlocks.Exists(d => d.Number == num)
                : _project.Blocks != null && _project.Blocks.Exists(b => b.Type == type && b.Number == num))) num++;
            string name = type + num;
            using (var f = new InputBox("新建块", "块名称：", name))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // The number found above is kept even when the user types another name.
                name = f.Value.Trim();
            }
            AddBlock(type, name, num);
        }

        private void AddBlock(string type, string name, int num)
        {
            CloseScl(true);
            // The name is checked again here because the dialog accepts any text; comparison
            // ignores case and includes the main label.
            if (name.Length == 0 || BlockNameUsed(name)) { ShowMsg("块名称为空或已存在：" + name, true); return; }
            if (type == "DB")
            {
                if (_project.DataBlocks == null) _project.DataBlocks = new List<LsDataBlock>();
                _editDb = new LsDataBlock { Name = name, Number = num, Members = new List<LsDbMember>() };
                _project.DataBlocks.Add(_editDb);
                _editBlock = null;
            }
            else
            {
                if (_project.Blocks == null) _project.Blocks = new List<LsBlock>();
                _editBlock = LsBlock.Make(name, type);
                _editBlock.Number = num;
                _project.Blocks.Add(_editBlock);
                _editDb = null;
            }
            // FillBlockBar runs before Commit, so the combo box already lists and selects the new
            // block without SelectBlock running; Commit then records the addition as one undo
            // step.
            ClearSelection();
            FillBlockBar();
            Commit();
            RaiseBlockListChanged();
        }

        private bool BlockNameUsed(string name)
        {
            return string.Equals(name, _project.MainLabel(), StringComparison.OrdinalIgnoreCase)
                || (_project.Blocks != null && _project.Blocks.Exists(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)))
                || (_project.DataBlocks != null && _project.DataBlocks.Exists(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>删除当前块或数据块（主块不可删），回到主块。</summary>
        private void DeleteBlock()
        {
            // With the main block shown both fields are null and nothing happens.
            if (_editBlock == null && _editDb == null) return;
            string name = _editBlock != null ? _editBlock.Name : _editDb.Name;
            if (MessageBox.Show("确定删除块 " + name + " 吗？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            RemoveBlock();
        }

        private void RemoveBlock()
        {
            // The inline editor is hidden without a Commit because its section may belong to the
            // block being removed.
            CloseScl(false);
            if (_editBlock != null) _project.Blocks.Remove(_editBlock); else _project.DataBlocks.Remove(_editDb);
            _editBlock = null; _editDb = null;
            ClearSelection();
            FillBlockBar();
            // The removal is one undo step. Undo restores the block, but Restore looks up the
            // edited block by name and none is edited after a delete, so the view stays on the
            // main block.
            Commit();
            RaiseBlockListChanged();
        }

        private void RaiseBlockListChanged() { var h = BlockListChanged; if (h != null) h(); }

        /// <summary>调用菜单：本工程的 FB/FC（当前块除外）。</summary>
        private void ShowCallMenu()
        {
            var m = new ContextMenuStrip();
            // OB blocks and the block being edited are left out, so this menu never offers a block
            // calling itself.
            if (_project.Blocks != null)
                foreach (var b in _project.Blocks)
                    if (b != _editBlock && b.Type != "OB")
                    {
                        // Each menu item's handler keeps its own block reference.
                        var blk = b;
                        m.Items.Add(b.Name + "  [" + b.Type + "]", null, (s, e) => InsertOutput(CallOf(blk)));
                    }
            if (m.Items.Count == 0) { ShowMsg("没有可调用的 FB/FC，请先新建块", true); return; }
            m.Show(_btnCALL, new Point(0, _btnCALL.Height));
        }

        /// <summary>块调用：形参取被调块的输入/输出/输入输出变量，实参待填。</summary>
        private static LsOutput CallOf(LsBlock b)
        {
            // Arguments follow the order of LocalVars and start with empty values, which
            // EditSelected fills one dialog at a time; local variables of other kinds give no
            // argument.
            var o = LsOutput.Make("call", b.Name, 0);
            o.Args = new List<LsCallArg>();
            if (b.LocalVars != null)
                foreach (var v in b.LocalVars)
                    if (v.Kind == "VAR_INPUT" || v.Kind == "VAR_OUTPUT" || v.Kind == "VAR_IN_OUT") o.Args.Add(LsCallArg.Make(v.Name, ""));
            return o;
        }

        #endregion

        #region 区段（LAD / SCL）

        private List<LsSection> CurSections()
        {
            // A block without a section list gets an empty one on first access, so callers can
            // insert into it; the main list needs no such step because LoadLadderJson replaces
            // projects whose Sections is null.
            if (_editBlock != null) { if (_editBlock.Sections == null) _editBlock.Sections = new List<LsSection>(); return _editBlock.Sections; }
            return _project.Sections;
        }

        /// <summary>
        /// Null for any index out of range, including -1; callers test for that.
        /// </summary>
        private LsSection SecAt(int i) { var l = CurSections(); return i >= 0 && i < l.Count ? l[i] : null; }

        /// <summary>
        /// A new rung is built around one empty coil as its output.
        /// </summary>
        private static LsRung NewRung() { return LsRung.Make(LsOutput.Make("coil", "", 0)); }

        /// <summary>在当前区段后插入一个 LAD（含一个空梯级）或 SCL 区段。</summary>
        private void AddSection(bool scl)
        {
            CloseScl(true);
            var l = CurSections();
            // The name counts the sections after the insert. Example: two sections, the first
            // active; the new section goes to index 1 and is numbered 3.
            var s = scl ? new LsSection { Lang = "scl", Name = "程序段 " + (l.Count + 1), SclSource = "" } : LsSection.Lad(NewRung());
            if (!scl) s.Name = "程序段 " + (l.Count + 1);
            // Right after the active section, or at the end when no valid section is active.
            int at = _activeSection >= 0 && _activeSection < l.Count ? _activeSection + 1 : l.Count;
            l.Insert(at, s);
            SelectSection(at);
            Commit();
        }

        private void DeleteSection()
        {
            var l = CurSections();
            if (_activeSection < 0 || _activeSection >= l.Count) return;
            // The inline editor may be on the section being removed, so it is hidden without a
            // Commit; the removal itself is the undo step.
            CloseScl(false);
            // The fold entry goes too, since _folded holds section references.
            _folded.Remove(l[_activeSection]);
            l.RemoveAt(_activeSection);
            // Selects the section that moved into the gap, or the new last one; deleting the only
            // section gives -1 and leaves no active section.
            SelectSection(Math.Min(_activeSection, l.Count - 1));
            Commit();
        }

        private void MoveSection(int delta)
        {
            var l = CurSections();
            int to = _activeSection + delta;
            // Moves only within bounds: the section-bar buttons pass -1 for up and +1 for down.
            // Example: three sections with index 2 active and delta +1 gives 3, which is ignored.
            if (_activeSection < 0 || _activeSection >= l.Count || to < 0 || to >= l.Count) return;
            // Pending SCL text is committed first, as its own undo step, before the move.
            CloseScl(true);
            var s = l[_activeSection];
            l.RemoveAt(_activeSection);
            l.Insert(to, s);
            SelectSection(to);
            Commit();
        }

        /// <summary>
        /// LAD to SCL keeps the rungs (KeepRungs) so that switching back finds them again; SCL to
        /// LAD drops the SCL text and starts with an empty rung when no rungs were kept.
        /// </summary>
        private void SwitchSectionLang()
        {
            var s = SecAt(_activeSection);
            if (s == null) return;
            CloseScl(true);
            // The section's rung list is not touched when switching to SCL, only flagged through
            // KeepRungs, so switching back finds the same rungs.
            if (s.IsScl)
            {
                s.SclSource = null; s.Lang = "lad"; s.KeepRungs = false;
                if (s.Rungs == null || s.Rungs.Count == 0) s.Rungs = new List<LsRung> { NewRung() };
            }
            else { s.SclSource = ""; s.Lang = "scl"; s.KeepRungs = s.Rungs != null && s.Rungs.Count > 0; }
            // Re-selecting the section runs its selection rules again for the new language.
            SelectSection(_activeSection);
            Commit();
        }

        private void SelectSection(int i)
        {
            ClearSelection();
            _activeSection = i;
            _selSection = i;
            var s = SecAt(i);
            // A LAD section with rungs gets its first rung selected as a whole, so a following Add
            // rung or Add branch has a target right away.
            if (s != null && !s.IsScl && s.Rungs != null && s.Rungs.Count > 0) { _selR = 0; _selWholeRung = true; }
        }

        private void RenameSection(int i)
        {
            var s = SecAt(i);
            if (s == null) return;
            using (var f = new InputBox("程序段名称", "名称：", s.Name ?? ""))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                s.Name = f.Value.Trim();
            }
            Commit();
        }

        #endregion

        #region 选择

        private void ClearSelection()
        {
            // Every field at -1 means no cell; _activeSection is left as it is.
            _selSection = -1; _selR = -1; _selB = -1; _selNode = -1;
            _selSpan = -1; _selSpanItem = -1; _selCondOf = -1; _selCondIdx = -1; _selCondItem = -1;
            _selWholeRung = false;
            _multiSel.Clear();
        }

        private CellRef Sel()
        {
            return new CellRef { Section = _selSection, R = _selR, B = _selB, Node = _selNode, Span = _selSpan, SpanItem = _selSpanItem, CondOf = _selCondOf, CondIdx = _selCondIdx, CondItem = _selCondItem, WholeRung = _selWholeRung };
        }

        private void Select(CellRef c)
        {
            _selSection = c.Section; _selR = c.R; _selB = c.B; _selNode = c.Node;
            _selSpan = c.Span; _selSpanItem = c.SpanItem; _selCondOf = c.CondOf; _selCondIdx = c.CondIdx; _selCondItem = c.CondItem;
            _selWholeRung = c.WholeRung;
            // Only a real section index moves the active section; a ref with Section -1 leaves it.
            if (c.Section >= 0) _activeSection = c.Section;
        }

        private static bool Same(CellRef a, CellRef b)
        {
            // Compares positions, not rectangles. B is not compared, since Node already identifies
            // a stage row, and neither are Scl or EmptySection, which is why Canvas_Paint excludes
            // those cells itself.
            return a.Section == b.Section && a.R == b.R && a.Node == b.Node && a.Span == b.Span && a.SpanItem == b.SpanItem
                && a.CondOf == b.CondOf && a.CondIdx == b.CondIdx && a.CondItem == b.CondItem && a.WholeRung == b.WholeRung && a.Header == b.Header;
        }

        private LsRung RungOf(CellRef c)
        {
            var s = SecAt(c.Section);
            // Null for SCL sections, rungs out of range and refs with R -1 (headers, code areas,
            // empty sections); commands use that to refuse with a message.
            return s != null && !s.IsScl && s.Rungs != null && c.R >= 0 && c.R < s.Rungs.Count ? s.Rungs[c.R] : null;
        }

        /// <summary>所选格的元件（触点、支路或输出条件里的触点）；选中输出或整条梯级时为 null。</summary>
        private LsItem ItemOf(CellRef c)
        {
            var r = RungOf(c);
            if (r == null || c.WholeRung) return null;
            // Span and condition refs are checked before Node; Cells sets only one of these groups
            // per ref.
            if (c.Span >= 0) return r.Spans[c.Span].Items[c.SpanItem];
            if (c.CondOf >= 0) return r.OutputAt(c.CondOf).Cond[c.CondIdx].Items[c.CondItem];
            if (c.Node < 0) return null;
            var n = r.Nodes()[c.Node];
            // StageIndex is 1-based in these nodes, so stage s is Stages[StageIndex - 1]; an
            // output node yields null.
            return n.IsStage ? r.Stages[n.StageIndex - 1].Items[n.ParIndex] : null;
        }

        private LsOutput OutputOf(CellRef c)
        {
            var r = RungOf(c);
            // Only a plain node ref can be an output; span, condition and whole-rung refs return
            // null.
            if (r == null || c.WholeRung || c.Span >= 0 || c.CondOf >= 0 || c.Node < 0) return null;
            return r.Nodes()[c.Node].Output;
        }

        #endregion

        #region 编辑命令（工具栏）

        /// <summary>The node of item p of stage s (Nodes() puts span nodes first).</summary>
        private static int StageNode(LsRung r, int s, int p)
        {
            var l = r.Nodes();
            // Found by stage and row because node indices shift whenever stages or outputs are
            // inserted; -1 when no such node exists.
            for (int i = 0; i < l.Count; i++) if (l[i].IsStage && l[i].StageIndex == s + 1 && l[i].ParIndex == p) return i;
            return -1;
        }

        /// <summary>插入一级；跨过插入点的支路随之延长，其后的支路后移。</summary>
        private static void InsertStage(LsRung r, int at, LsStage st)
        {
            r.Stages.Insert(at, st);
            // Example: a span from 1 to 3 with a stage inserted at 2 becomes 1 to 4 (widened);
            // inserting at 0 gives 2 to 4 (shifted); inserting at 1 also shifts both ends, so a
            // stage put at a span's first stage lands before the span; inserting at 4 changes
            // nothing.
            if (r.Spans != null)
                foreach (var sp in r.Spans) { if (sp.From >= at) sp.From++; if (sp.To >= at) sp.To++; }
        }

        /// <summary>
        /// Series insert after the selection: after a contact of a stage, a span or an output
        /// condition, into the condition of a branch output, and at the end of the stages for the
        /// main output or a whole rung.
        /// </summary>
        private void InsertItem(LsItem it)
        {
            var c = Sel();
            var r = RungOf(c);
            if (r == null) { ShowMsg("请先选择梯级中的位置", true); return; }
            var o = OutputOf(c);
            // In a span the contact goes right after the selected one; in an output condition a
            // new single stage goes after the selected condition stage, in series with it. In both
            // cases the selection moves to the new contact.
            if (c.Span >= 0) { r.Spans[c.Span].Items.Insert(c.SpanItem + 1, it); c.SpanItem++; }
            else if (c.CondOf >= 0) { r.OutputAt(c.CondOf).Cond.Insert(c.CondIdx + 1, LsStage.Single(it)); c.CondIdx++; c.CondItem = 0; }
            else if (o != null && !ReferenceEquals(o, r.Out))
            {
                // An output other than the main one gets the contact as its last condition stage,
                // just in front of it, and the selection switches from the output node to that
                // contact.
                if (o.Cond == null) o.Cond = new List<LsStage>();
                o.Cond.Add(LsStage.Single(it));
                c.CondOf = r.IndexOfOutput(o); c.CondIdx = o.Cond.Count - 1; c.CondItem = 0; c.Node = -1;
            }
            else
            {
                // Main output or whole rung: the contact is appended after the last stage. A stage
                // contact: stage StageIndex - 1 is followed by index StageIndex. Example: a
                // contact in the second stage (StageIndex 2) puts the new stage at 2, making it
                // the third.
                int at = r.Stages.Count;
                if (!c.WholeRung && c.Node >= 0 && r.Nodes()[c.Node].IsStage) at = r.Nodes()[c.Node].StageIndex;
                InsertStage(r, at, LsStage.Single(it));
                c.WholeRung = false;
                // The node is looked up after the insert, since every later node index has
                // shifted.
                c.Node = StageNode(r, at, 0);
                c.B = 0;
            }
            Select(c);
            Commit();
        }

        /// <summary>
        /// A selected output that is still empty (no operand, no arguments) is replaced; otherwise
        /// the new output goes after the selected one, or after the last output.
        /// </summary>
        private void InsertOutput(LsOutput add)
        {
            var c = Sel();
            var r = RungOf(c);
            if (r == null) { ShowMsg("请先选择梯级中的位置", true); return; }
            // With a contact or a whole rung selected, the last output is the reference point.
            var o = OutputOf(c) ?? r.OutputAt(r.OutputCount - 1);
            // Output indices run Out (0), then Chain (1..Chain.Count), then Parallel; the
            // replacement below maps idx back into those lists in that order. Example: Chain of 2
            // and idx 4 gives Parallel[1].
            int idx = r.IndexOfOutput(o);
            if (string.IsNullOrEmpty(o.A) && o.Args == null)
            {
                // The replacement takes over the empty output's condition contacts, so only the
                // output itself changes.
                add.Cond = o.Cond;
                if (idx == 0) r.Out = add;
                else if (idx <= r.Chain.Count) r.Chain[idx - 1] = add;
                else r.Parallel[idx - 1 - r.Chain.Count] = add;
            }
            else r.InsertAt(idx + 1, add);
            // A fresh ref drops any span or condition fields and selects the new output by its
            // node index.
            c = NewRef(c.Section, c.R);
            c.Node = r.NodeIndexOfOutput(add);
            Select(c);
            Commit();
        }

        /// <summary>
        /// IEC 定时器/计数器：调用库指令，IN/CU/CD 接能流；第一个实参是实例名（T1、C1…，取工程里未用的下一个），
        /// 其余形参待填。指令的 Q 传给其后串联的输出（relay）。
        /// </summary>
        private LsOutput LibBox(string name, string inst, params string[] pins)
        {
            // Collects the first argument of every call in every LAD section of the main block and
            // all blocks: these count as instance names in use, whatever block the call is to.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var blocks = new List<List<LsSection>> { _project.Sections };
            if (_project.Blocks != null) foreach (var b in _project.Blocks) blocks.Add(b.Sections);
            foreach (var secs in blocks)
                foreach (var sec in secs ?? new List<LsSection>())
                    if (sec.Rungs != null && !sec.IsScl)
                        foreach (var r in sec.Rungs)
                            foreach (var o in r.Outputs())
                                if (o.T == "call" && o.Args != null && o.Args.Count > 0) used.Add(o.Args[0].Value ?? "");
            // Example: T1 and T3 in use gives n = 2 and the instance T2; counters use the prefix
            // C, counted on their own.
            int n = 1;
            while (used.Contains(inst + n)) n++;
            var box = LsOutput.Make("call", name, 0);
            box.R = "relay";
            box.Args = new List<LsCallArg> { LsCallArg.Make(inst, inst + n) };
            foreach (var p in pins) box.Args.Add(LsCallArg.Make(p, ""));
            return box;
        }

        /// <summary>转换框：指令名为 源类型_TO_目标类型（取 _convSrc/_convDst），Src 为输入、Dst 为输出。</summary>
        private void InsertConv(string src, string dst)
        {
            _convSrc = src; _convDst = dst;
            var o = LsOutput.Make("cmd", "", 0);
            o.Cmd = _convSrc + "_TO_" + _convDst;
            InsertOutput(o);
        }

        /// <summary>在所选梯级后（或当前 LAD 区段末尾）添加一条空梯级。</summary>
        private void AddRung()
        {
            var c = Sel();
            // The selected cell's section wins, otherwise the active one.
            var s = SecAt(c.Section >= 0 ? c.Section : _activeSection);
            if (s == null || s.IsScl) { ShowMsg("请先选择一个 LAD 程序段", true); return; }
            if (s.Rungs == null) s.Rungs = new List<LsRung>();
            // After the selected rung, or at the end with no rung selected. The new rung becomes
            // the whole-rung selection, so repeated clicks append rungs in order.
            int at = c.R >= 0 && c.R < s.Rungs.Count ? c.R + 1 : s.Rungs.Count;
            s.Rungs.Insert(at, NewRung());
            ClearSelection();
            // The section index is looked up again because s may have come from either c.Section
            // or _activeSection.
            Select(NewRef(CurSections().IndexOf(s), at, true));
            Commit();
        }

        /// <summary>
        /// Two or more stages of one rung picked with Ctrl get a branch (span) around them; a
        /// contact gets a parallel contact below it; an output or a whole rung gets a parallel
        /// output branch.
        /// </summary>
        private void AddBranch()
        {
            var c = Sel();
            var r = RungOf(c);
            if (r == null) { ShowMsg("请先选择梯级中的位置", true); return; }
            var nodes = r.Nodes();
            var stages = new List<int>();
            // Only Ctrl-picked stage contacts of the selected rung count; several rows of one
            // parallel stage add that stage once.
            foreach (var m in _multiSel)
                if (m.Section == c.Section && m.R == c.R && m.Node >= 0 && m.Span < 0 && m.CondOf < 0 && nodes[m.Node].IsStage && !stages.Contains(nodes[m.Node].StageIndex - 1))
                    stages.Add(nodes[m.Node].StageIndex - 1);
            // With two or more stages a span is made even when a single contact is also selected;
            // the other cases below apply only otherwise.
            if (stages.Count >= 2)
            {
                if (r.Spans == null) r.Spans = new List<LsSpan>();
                // The span covers Min to Max, including stages between that were not picked.
                // Example: stages 0 and 3 picked give a span 0..3 with one empty contact.
                r.Spans.Add(LsSpan.Make(stages.Min(), stages.Max(), LsItem.No("")));
                _multiSel.Clear();
                c.Node = -1; c.Span = r.Spans.Count - 1; c.SpanItem = 0;
            }
            else if (c.CondOf >= 0)
            {
                // Inside an output condition, the selected condition stage becomes parallel and
                // gets an empty contact in the row below the selection.
                var st = r.OutputAt(c.CondOf).Cond[c.CondIdx];
                st.Kind = "parallel"; st.Items.Insert(c.CondItem + 1, LsItem.No("")); c.CondItem++;
            }
            else if (c.Span >= 0) { ShowMsg("支路内不能再加分支", true); return; }
            else if (!c.WholeRung && c.Node >= 0 && nodes[c.Node].IsStage)
            {
                // A stage keeps its position when it turns parallel, so no span bounds need
                // adjusting; the selection moves to the new row below.
                int s = nodes[c.Node].StageIndex - 1, p = nodes[c.Node].ParIndex;
                r.Stages[s].Kind = "parallel";
                r.Stages[s].Items.Insert(p + 1, LsItem.No(""));
                c.Node = StageNode(r, s, p + 1); c.B = p + 1;
            }
            else
            {
                // Output or whole rung: a new empty coil goes to the Parallel list and is drawn
                // below the other outputs, fed from the bus.
                var add = LsOutput.Make("coil", "", 0);
                if (r.Parallel == null) r.Parallel = new List<LsOutput>();
                r.Parallel.Add(add);
                c.WholeRung = false; c.Node = r.NodeIndexOfOutput(add);
            }
            Select(c);
            Commit();
        }

        /// <summary>删除所选分支：整条跨级支路、并联触点、并联输出或输出的条件。</summary>
        private void DeleteBranch()
        {
            var c = Sel();
            var r = RungOf(c);
            if (r == null) return;
            // n is taken only for a plain node ref; span and condition refs are handled first.
            var n = c.Node >= 0 && !c.WholeRung && c.Span < 0 && c.CondOf < 0 ? r.Nodes()[c.Node] : null;
            // A span goes as a whole, with all its contacts; an empty span list becomes null.
            if (c.Span >= 0) { r.Spans.RemoveAt(c.Span); if (r.Spans.Count == 0) r.Spans = null; }
            else if (c.CondOf >= 0)
            {
                var o = r.OutputAt(c.CondOf);
                // In a condition, a parallel stage loses the selected row, while a single-row
                // stage takes the whole condition with it, including any other condition stages.
                if (o.Cond[c.CondIdx].Items.Count > 1) RemoveParallelItem(o.Cond[c.CondIdx], c.CondItem); else o.Cond = null;
            }
            else if (n != null && n.IsStage && r.Stages[n.StageIndex - 1].Items.Count > 1) RemoveParallelItem(r.Stages[n.StageIndex - 1], n.ParIndex);
            else if (n != null && n.Output != null && n.IsParallel) r.Parallel.RemoveAt(n.ParIndex);
            else { ShowMsg("所选位置没有分支", true); return; }
            // The whole rung is selected afterwards because the old node index may no longer
            // exist.
            Select(NewRef(c.Section, c.R, true));
            Commit();
        }

        private static void RemoveParallelItem(LsStage st, int p)
        {
            st.Items.RemoveAt(p);
            // Back to single with one row left, so the stage is drawn and treated as a plain
            // series contact again.
            if (st.Items.Count == 1) st.Kind = "single";
        }

        /// <summary>删除所选（含 Ctrl 多选）；从后往前删，前面的下标不受影响。</summary>
        private void DeleteSelection()
        {
            var refs = new List<CellRef>(_multiSel);
            var c = Sel();
            // The current cell joins the Ctrl set unless it is already in it.
            if (!refs.Exists(m => Same(m, c))) refs.Add(c);
            // Descending order, so deleting one cell does not move the indices of cells still to
            // be deleted. Example: rungs 1 and 3 of one section selected; rung 3 goes first and
            // rung 1 is still at index 1.
            refs.Sort((a, b) => a.Section != b.Section ? b.Section.CompareTo(a.Section) : a.R != b.R ? b.R.CompareTo(a.R)
                : a.Node != b.Node ? b.Node.CompareTo(a.Node) : a.SpanItem != b.SpanItem ? b.SpanItem.CompareTo(a.SpanItem)
                : a.CondIdx != b.CondIdx ? b.CondIdx.CompareTo(a.CondIdx) : b.CondItem.CompareTo(a.CondItem));
            bool any = false;
            foreach (var m in refs) any |= DeleteRef(m);
            if (!any) return;
            // Keeps the rung selected if it still exists; otherwise a ref with R -1, which selects
            // no cell of the section.
            var keep = NewRef(c.Section, c.R, true);
            _multiSel.Clear();
            Select(RungOf(keep) != null ? keep : NewRef(c.Section, -1));
            Commit();
        }

        /// <summary>
        /// The only output of a rung is not removed but emptied back to a coil; a span or an
        /// output condition that loses its last contact goes with it.
        /// </summary>
        private bool DeleteRef(CellRef c)
        {
            var r = RungOf(c);
            if (r == null) return false;
            // A whole rung is removed outright, even the last one of a section; the section then
            // shows its empty placeholder.
            if (c.WholeRung) { SecAt(c.Section).Rungs.RemoveAt(c.R); return true; }
            if (c.Span >= 0)
            {
                var sp = r.Spans[c.Span];
                sp.Items.RemoveAt(c.SpanItem);
                if (sp.Items.Count == 0) { r.Spans.RemoveAt(c.Span); if (r.Spans.Count == 0) r.Spans = null; }
                return true;
            }
            if (c.CondOf >= 0)
            {
                var o = r.OutputAt(c.CondOf);
                o.Cond[c.CondIdx].Items.RemoveAt(c.CondItem);
                if (o.Cond[c.CondIdx].Items.Count == 0) o.Cond.RemoveAt(c.CondIdx);
                if (o.Cond.Count == 0) o.Cond = null;
                return true;
            }
            if (c.Node < 0) return false;
            var n = r.Nodes()[c.Node];
            // The fresh coil carries no condition contacts; any the old output had are gone.
            if (n.Output != null && r.OutputCount == 1) { r.Out = LsOutput.Make("coil", "", 0); return true; }
            // Stage and other output nodes are removed by the rung itself, and its answer is this
            // ref's result.
            return r.RemoveNode(c.Node);
        }

        /// <summary>双击/回车：地址对话框选操作数；比较的右操作数、MOVE 的 IN、调用与定时器的实参用输入框。</summary>
        private void EditSelected()
        {
            var c = Sel();
            var it = ItemOf(c);
            var o = OutputOf(c);
            if (it != null)
            {
                // NOT and wire items have no operand, so no dialog opens.
                if (it.T == "not" || it.T == "wire") return;
                // Cancelling the address dialog cancels the whole edit, before the comparison's
                // second dialog is shown.
                string a = PickAddress(it.A);
                if (a == null) return;
                string b = it.B;
                // Cancelling the right-operand dialog keeps the old right operand while the new
                // left one is still applied.
                if (it.T == "cmp")
                    using (var f = new InputBox("比较", "右操作数（变量、地址或常数）：", it.B ?? ""))
                        if (f.ShowDialog(this) == DialogResult.OK) b = f.Value.Trim();
                SetOperand(c, a, b);
            }
            else if (o != null && o.Args != null)
            {
                // Each argument is asked for in order; cancelling any dialog discards every answer
                // given so far.
                var values = new List<string>();
                foreach (var arg in o.Args)
                    using (var f = new InputBox(o.A ?? o.Cmd, arg.Name + "：", arg.Value ?? ""))
                    {
                        if (f.ShowDialog(this) != DialogResult.OK) return;
                        values.Add(f.Value.Trim());
                    }
                SetArgs(c, values);
            }
            else if (o != null && o.T == "cmd")
            {
                // Conversion boxes ask for the source, then the destination; cancelling either
                // cancels both.
                string a = PickAddress(o.Src);
                if (a == null) return;
                string d = PickAddress(o.Dst);
                if (d == null) return;
                SetOperand(c, a, d);
            }
            else if (o != null && o.T == "mog")
            {
                string a;
                // MOVE's IN is free text, so it can also be a constant; OUT comes from the address
                // dialog.
                using (var f = new InputBox("MOVE", "IN（变量、地址或常数）：", o.C ?? ""))
                {
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    a = f.Value.Trim();
                }
                string d = PickAddress(o.D);
                if (d == null) return;
                SetOperand(c, a, d);
            }
            else if (o != null)
            {
                string a = PickAddress(o.A);
                if (a != null) SetOperand(c, a, null);
            }
        }

        /// <summary>Returns the chosen name, or null when the dialog is cancelled.</summary>
        private string PickAddress(string current)
        {
            using (var d = new LadderAddressDialog())
            {
                d.Init(_watchItems ?? new List<WatchItem>(), current);
                if (d.ShowDialog(this) != DialogResult.OK) return null;
                // A variable created in the dialog is added to the local watch copy and the
                // compile variables are rebuilt at once, so the name can be used as an operand and
                // appears in SCL completion right away.
                if (d.NewVariable != null)
                {
                    if (_watchItems == null) _watchItems = new List<WatchItem>();
                    _watchItems.Add(d.NewVariable);
                    _external = ExternalVars.FromWatchItems(_watchItems);
                    var h = VariableCreated;
                    if (h != null) h(d.NewVariable);
                }
                return d.SelectedName;
            }
        }

        /// <summary>元件的 A（比较另有 B）；指令框的 Src/Dst；mog 的 C/D；线圈等输出的 A。</summary>
        private void SetOperand(CellRef c, string a, string second)
        {
            var it = ItemOf(c);
            var o = OutputOf(c);
            // Routes the values by the same cases as EditSelected, resolved again from the ref; a
            // ref matching none of them returns without a Commit.
            if (it != null) { it.A = a; if (it.T == "cmp") it.B = second; }
            else if (o != null && o.T == "cmd") { o.Src = a; o.Dst = second; }
            else if (o != null && o.T == "mog") { o.C = a; o.D = second; }
            else if (o != null) o.A = a;
            else return;
            Commit();
        }

        private void SetArgs(CellRef c, List<string> values)
        {
            var o = OutputOf(c);
            // Only the common prefix is copied: extra values are ignored and extra arguments keep
            // their values.
            for (int i = 0; i < values.Count && i < o.Args.Count; i++) o.Args[i].Value = values[i];
            Commit();
        }

        private void BuildCmpMenu()
        {
            foreach (var op in LsTypes.CmpOps)
            {
                // The first four characters of the operator entry are dropped and the rest is
                // normalised into the mnemonic used for both the label and the inserted item.
                string mn = LsTypes.NormalizeOp(op.Substring(4));
                var mi = new ToolStripMenuItem(LsTypes.BoxText(mn, "", "", "") + "   " + op);
                foreach (var dt in LsTypes.CmpDts)
                {
                    string t = dt.Substring(3);   // DT_DINT → DINT, the name CmpFullText/CmpDtName read
                    // mn and t are declared inside the loops, so each menu item's handler inserts
                    // its own operator and data type.
                    mi.DropDownItems.Add(LsTypes.CmpFullText(mn, t), null, (s, e) => InsertItem(LsItem.Cmp(mn, "", "", t)));
                }
                _cmpMenu.Items.Add(mi);
            }
            _cmpMenu.Items.Add(new ToolStripSeparator());
            var conv = new ToolStripMenuItem("转换");
            foreach (var p in LsTypes.ConvPresets)
            {
                // src and dst are copied per preset, so each item converts its own pair.
                string src = p[0], dst = p[1];
                conv.DropDownItems.Add(LsTypes.ConvLabel(src, dst), null, (s, e) => InsertConv(src, dst));
            }
            _cmpMenu.Items.Add(conv);
        }

        #endregion

        #region 布局

        /// <summary>
        /// Counts '\n'-separated parts; null or empty text counts as one line. Example: "a\nb\n"
        /// counts 3, the last line being empty.
        /// </summary>
        private static int LineCount(string text) { return string.IsNullOrEmpty(text) ? 1 : text.Split('\n').Length; }

        private static Graphics AnnoG()
        {
            // Created on first use and then kept for every later measurement.
            if (_annoG == null) { _annoBmp = new Bitmap(1, 1); _annoG = Graphics.FromImage(_annoBmp); }
            return _annoG;
        }

        /// <summary>
        /// Anything other than the four coil kinds counts as a box, including kinds unknown to the
        /// editor.
        /// </summary>
        private static bool IsBox(LsOutput o) { return o.T != "coil" && o.T != "ro_bool" && o.T != "set" && o.T != "rset"; }

        private static int CondRows(LsOutput o)
        {
            int n = 1;
            // Rows a condition needs: its tallest parallel stage, or 1 without a condition.
            if (o.Cond != null) foreach (var st in o.Cond) n = Math.Max(n, st.Items.Count);
            return n;
        }

        /// <summary>A box has a title line and one line per pin (command and MOVE boxes: IN and OUT).</summary>
        private static int BoxH(LsOutput o) { return 26 + Math.Max(1, o.T == "cmd" || o.T == "mog" ? 2 : o.Args == null ? 0 : o.Args.Count) * 14; }

        /// <summary>
        /// Rows an output occupies: for a box, its height plus 20 in RowH steps plus one; at least
        /// its condition's rows. Example: a TON box has three arguments, so BoxH is 26 + 3 × 14 =
        /// 68 and it takes 88 / 60 + 1 = 2 rows; a call with no arguments still has one pin line,
        /// 40 pixels.
        /// </summary>
        private static int OutRows(LsOutput o) { return Math.Max(IsBox(o) ? (BoxH(o) + 20) / RowH + 1 : 1, CondRows(o)); }

        private LayoutInfo LayoutView()
        {
            var L = new LayoutInfo();
            // The canvas is at least as wide as the host's visible area and never narrower than
            // 480.
            L.W = Math.Max(_canvasHost.ClientSize.Width, 480);
            var secs = CurSections();
            // y runs down from 8; global numbers rungs across all sections, folded ones included;
            // right tracks the widest content, which can push the right rail beyond the visible
            // width.
            int y = 8, global = 0, right = 0;
            for (int s = 0; s < secs.Count; s++)
            {
                var sec = secs[s];
                var sl = new SectionLayout { Index = s, Section = sec, Y = y, HeaderY = y, Folded = _folded.Contains(sec) };
                y += HeadH;
                int rungs = sec.IsScl || sec.Rungs == null ? 0 : sec.Rungs.Count;
                // A folded section shows its header alone; its rungs are not laid out but still
                // counted in global.
                if (sl.Folded) global += rungs;
                else if (sec.IsScl)
                {
                    sl.CodeY = y + 4;
                    // While the section is open in the inline editor its live line count is used,
                    // otherwise the stored text's; at least three lines, plus 8 pixels. Example:
                    // five lines with a 17-pixel line height give 5 × 17 + 8 = 93.
                    sl.CodeH = Math.Max(3, sec == _sclInlineSec ? _sclInlineLines : LineCount(sec.SclSource)) * SclLineH + 8;
                    // The code area has no scroll bars of its own: the canvas is as wide as the longest line.
                    foreach (var line in (sec.SclSource ?? "").Split('\n'))
                        right = Math.Max(right, NumW + 80 + (int)AnnoG().MeasureString(line, SclEditFont).Width);
                    // Four pixels of space follow the code area.
                    y = sl.CodeY + sl.CodeH + 4;
                }
                else if (rungs == 0) { sl.CodeY = y; sl.CodeH = 34; y += 34; }
                else
                    for (int r = 0; r < rungs; r++)
                    {
                        var rl = LayoutRung(sec.Rungs[r], y);
                        rl.Section = s; rl.Local = r; rl.Index = global++;
                        sl.Rungs.Add(rl); L.Rungs.Add(rl);
                        y += rl.H;
                        // Each output needs room for its condition, a 24-pixel gap, the output
                        // itself and 24 pixels before the rail.
                        foreach (var nb in rl.Boxes) if (!nb.IsStage) right = Math.Max(right, nb.CondStartX + nb.CondW + 24 + nb.OutW + 24);
                    }
                sl.H = y - sl.Y;
                L.Sections.Add(sl);
                y += 6;
            }
            // The right rail sits 24 pixels inside the view, or further right when content needs
            // it; the canvas then widens to keep 24 pixels beyond it.
            L.RailR = Math.Max(L.W - 24, right);
            L.W = Math.Max(L.W, L.RailR + 24);
            // 24 pixels of bottom margin after the last section.
            L.H = y + 24;
            // Outputs sit against the right rail, so their x is known only now.
            foreach (var rl in L.Rungs)
                foreach (var nb in rl.Boxes)
                    if (!nb.IsStage) { if (nb.OutCxFix == 0) nb.OutCxFix = L.RailR - 16 - nb.OutW / 2; nb.X = nb.OutCxFix - nb.OutW / 2; nb.W = nb.OutW; }
            return L;
        }

        /// <summary>
        /// Stages run left to right, a parallel stage's contacts one row each; spans take one row
        /// each below the main part and widen their last stage when their contacts need more
        /// room; outputs start at the bus after the last stage, one after another downwards,
        /// each with its condition contacts in front.
        /// </summary>
        private RungLayout LayoutRung(LsRung rung, int y)
        {
            // Cy is the y of the rung's main wire; each further row lies RowH lower.
            var rl = new RungLayout { Y = y, Rung = rung, Cy = y + TopPad };
            var nodes = rung.Nodes();
            rl.N = nodes.Count;
            int ns = rung.Stages.Count;
            var w = new int[ns];
            var sx = new int[ns];
            int rows = 1;
            // rows is the tallest parallel stage, the least height of the rung's main part in
            // rows.
            for (int i = 0; i < ns; i++) { w[i] = CellW; rows = Math.Max(rows, rung.Stages[i].Items.Count); }
            var spans = new List<int>();
            if (rung.Spans != null)
                for (int k = 0; k < rung.Spans.Count; k++)
                {
                    var sp = rung.Spans[k];
                    // Spans with bounds outside the stages, reversed bounds or no items are left
                    // out; only the accepted ones get a SpanBox, so they are neither drawn nor
                    // clickable.
                    if (sp.From < 0 || sp.To >= ns || sp.From > sp.To || sp.Items == null) continue;
                    spans.Add(k);
                    int have = 0;
                    for (int i = sp.From; i <= sp.To; i++) have += w[i];
                    int need = sp.Items.Count * CellW;
                    // A span's contacts sit side by side under its stages; when they need more
                    // width than those stages give, only the last covered stage widens. Example: a
                    // span over stages 1..2 (192 pixels) with three contacts needs 288, so stage 2
                    // grows to 192.
                    if (need > have) w[sp.To] += need - have;
                }
            // Stage x positions add up from RailL + 12. Example: widths 96, 192, 96 give x 62, 158
            // and 350.
            int x = RailL + 12;
            for (int i = 0; i < ns; i++) { sx[i] = x; x += w[i]; }
            // bus is the vertical bus 12 pixels after the last stage where outputs branch off; cur
            // walks right along the first row for Out and Chain; orow counts rows below used by
            // parallel outputs; chainEnd is the index of the last series output.
            int bus = x + 12, orow = 0, chainRows = 1, cur = bus + 12, chainEnd = rung.Chain == null ? 0 : rung.Chain.Count;
            for (int ni = 0; ni < nodes.Count; ni++)
            {
                var n = nodes[ni];
                if (n.IsStage)
                {
                    int i = n.StageIndex - 1;
                    // Row is the contact's row within its parallel stage; every row of a stage
                    // shares its x and width.
                    rl.Boxes.Add(new NodeBox { Index = ni, X = sx[i], W = w[i], IsStage = true, IsParallel = n.IsParallel, Row = n.ParIndex });
                }
                else if (n.Output != null)
                {
                    var o = n.Output;
                    // Condition contacts take CellW each; boxes are BoxW wide and coils CellW.
                    var nb = new NodeBox { Index = ni, IsParallel = n.IsParallel, CondW = (o.Cond == null ? 0 : o.Cond.Count) * CellW, OutW = IsBox(o) ? BoxW : CellW };
                    if (!n.IsParallel)
                    {
                        // Out and Chain in series on the first row; all but the last have a fixed place,
                        // the last goes against the right rail.
                        nb.CondStartX = cur;
                        cur += nb.CondW + 8;
                        // Example: bus 170 with Out (no condition, a 96-wide coil) and one chained
                        // box: Out's condition starts at 182, cur becomes 190, Out is centred at
                        // 238 and cur moves to 290, where the chained box's condition starts.
                        if (n.OutputIndex < chainEnd) { nb.OutCxFix = cur + nb.OutW / 2; cur += nb.OutW + 4; }
                        chainRows = Math.Max(chainRows, OutRows(o));
                        // orow restarts below the tallest series output, so parallel outputs that
                        // follow stack beneath the first row.
                        orow = chainRows;
                    }
                    else { nb.Row = orow; nb.CondStartX = bus + 12; orow += OutRows(o); }
                    rl.Boxes.Add(nb);
                }
            }
            // The main part is as tall as the tallest parallel stage or the output stack,
            // whichever is larger.
            rl.MainH = Math.Max(rows, orow) * RowH;
            rl.DownOff = rl.MainH;
            rl.SpanRows = spans.Count;
            for (int k = 0; k < spans.Count; k++)
            {
                var sp = rung.Spans[spans[k]];
                // Each accepted span gets its own row below the main part: ForkX at the left of
                // its first stage, JoinX at the right edge of its last.
                rl.Spans.Add(new SpanBox { Index = spans[k], ForkX = sx[sp.From], JoinX = sx[sp.To] + w[sp.To], Cy = rl.Cy + rl.DownOff + k * RowH });
            }
            // Example: a main part of two rows and one span gives 120 + 60 + 8 = 188 pixels.
            rl.H = rl.MainH + rl.SpanRows * RowH + 8;
            return rl;
        }

        private void SizeCanvas()
        {
            if (_sizingCanvas) return;
            _sizingCanvas = true;
            try
            {
                // In the table view the row cache is rebuilt here, and the canvas covers the table
                // plus 40 pixels each way, or at least the visible area.
                if (_editDb != null) { _dbRowCache = BuildDbRows(); _canvas.Size = new Size(Math.Max(_canvasHost.ClientSize.Width, DbTableW() + 40), Math.Max(_canvasHost.ClientSize.Height, (_dbRowCache.Count + 1) * DbRowH + 40)); }
                else { var L = LayoutView(); _canvas.Size = new Size(L.W, L.H); }
            }
            finally { _sizingCanvas = false; }
            // PlaceScl runs after the guard is released so the inline editor follows the new
            // layout.
            PlaceScl();
            _canvas.Invalidate();
        }

        #endregion

        #region 绘制与命中

        private static CellRef NewRef(int section, int r, bool wholeRung = false)
        {
            // Everything but the section and rung is -1, the "not set" value the selection code
            // tests everywhere.
            return new CellRef { Section = section, R = r, B = -1, Node = -1, Span = -1, SpanItem = -1, CondOf = -1, CondIdx = -1, CondItem = -1, WholeRung = wholeRung };
        }

        /// <summary>
        /// Every selectable cell of the view with its rectangle: section headers, SCL code areas,
        /// empty sections, rung numbers (whole rung), contacts, outputs, condition contacts and
        /// span contacts. Painting and hit testing both use it.
        /// </summary>
        private List<CellRef> Cells(LayoutInfo L)
        {
            var list = new List<CellRef>();
            foreach (var sl in L.Sections)
            {
                // The header spans the full width; Canvas_MouseDown treats a click in its first 30
                // pixels as a fold toggle.
                var h = NewRef(sl.Index, -1); h.Header = true; h.Rect = new Rectangle(8, sl.HeaderY, L.W - 16, HeadH); list.Add(h);
                if (sl.Folded) continue;
                // The SCL code area and the empty-section placeholder are cells too, so clicks on
                // them select the section; a click on the code area opens the inline editor.
                if (sl.Section.IsScl) { var c = NewRef(sl.Index, -1); c.Scl = true; c.Rect = new Rectangle(NumW, sl.CodeY, L.W - NumW - 16, sl.CodeH); list.Add(c); }
                else if (sl.Rungs.Count == 0) { var c = NewRef(sl.Index, -1); c.EmptySection = true; c.Rect = new Rectangle(NumW, sl.CodeY, L.W - NumW - 16, sl.CodeH); list.Add(c); }
                foreach (var rl in sl.Rungs)
                {
                    // The number column on the left of a rung selects the whole rung.
                    var w = NewRef(sl.Index, rl.Local, true); w.Rect = new Rectangle(0, rl.Y, NumW, rl.H); list.Add(w);
                    var nodes = rl.Rung.Nodes();
                    foreach (var nb in rl.Boxes)
                    {
                        int cy = rl.Cy + nb.Row * RowH;
                        var c = NewRef(sl.Index, rl.Local); c.Node = nb.Index;
                        // Stage cells are 50 pixels tall, starting 32 above their row's wire, and
                        // as wide as the stage.
                        if (nb.IsStage) { c.B = nb.Row; c.Rect = new Rectangle(nb.X, cy - 32, nb.W, 50); list.Add(c); continue; }
                        var o = nodes[nb.Index].Output;
                        // Box outputs get their drawn height plus 20 so a click anywhere on the
                        // box hits.
                        c.Rect = new Rectangle(nb.X, cy - 32, nb.W, IsBox(o) ? BoxH(o) + 20 : 50); list.Add(c);
                        if (o.Cond != null)
                            for (int k = 0; k < o.Cond.Count; k++)
                                for (int p = 0; p < o.Cond[k].Items.Count; p++)
                                {
                                    // Condition contacts name their output by OutputIndex, not by
                                    // node index, because ItemOf and the edit commands reach them
                                    // through OutputAt.
                                    var d = NewRef(sl.Index, rl.Local); d.CondOf = nodes[nb.Index].OutputIndex; d.CondIdx = k; d.CondItem = p;
                                    d.Rect = new Rectangle(nb.CondStartX + k * CellW, cy + p * RowH - 32, CellW, 50); list.Add(d);
                                }
                    }
                    foreach (var sb in rl.Spans)
                        for (int j = 0; j < rl.Rung.Spans[sb.Index].Items.Count; j++)
                        {
                            var c = NewRef(sl.Index, rl.Local); c.Span = sb.Index; c.SpanItem = j;
                            // Span contacts lie CellW apart from ForkX on the span's own row.
                            c.Rect = new Rectangle(sb.ForkX + j * CellW, sb.Cy - 32, CellW, 50); list.Add(c);
                        }
                }
            }
            return list;
        }

        /// <summary>
        /// The smallest cell under the point wins, so a contact is hit before the whole-rung or
        /// section cells around it.
        /// </summary>
        private CellRef HitTest(Point p)
        {
            CellRef best = null;
            // The layout is computed afresh for each hit, from the same data the paint uses.
            foreach (var c in Cells(LayoutView()))
                if (c.Rect.Contains(p) && (best == null || c.Rect.Width * c.Rect.Height < best.Rect.Width * best.Rect.Height)) best = c;
            return best;
        }

        private void Canvas_Paint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(CBg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The table view paints instead of the ladder and returns.
            if (_editDb != null) { PaintDb(g); return; }
            var L = LayoutView();
            var sel = Sel();
            foreach (var c in Cells(L))
            {
                // Sel() carries no Header, Scl or EmptySection flag, so a ref naming only a
                // section would match that section's code-area or placeholder cell; those cells
                // are excluded.
                bool on = Same(c, sel) && !c.Header && !c.Scl && !c.EmptySection, multi = _multiSel.Exists(m => Same(m, c));
                if (!on && !multi) continue;
                // A whole-rung highlight spans the canvas width with a lighter fill; cells only in
                // the Ctrl set get a dashed border.
                using (var b = new SolidBrush(Color.FromArgb(c.WholeRung ? 24 : 40, CAccent))) g.FillRectangle(b, c.WholeRung ? new Rectangle(0, c.Rect.Y, L.W, c.Rect.Height) : c.Rect);
                using (var p = new Pen(CAccent) { DashStyle = multi && !on ? DashStyle.Dash : DashStyle.Solid }) g.DrawRectangle(p, c.Rect);
            }
            // Highlights are painted first so the ladder is drawn over them.
            foreach (var sl in L.Sections) PaintSection(g, L, sl);
        }

        private void PaintSection(Graphics g, LayoutInfo L, SectionLayout sl)
        {
            var sec = sl.Section;
            var head = new Rectangle(8, sl.HeaderY, L.W - 16, HeadH - 2);
            // The active section's header is tinted.
            using (var b = new SolidBrush(sl.Index == _activeSection ? CHeadBgActive : CHeadBg)) g.FillRectangle(b, head);
            using (var p = new Pen(CHeadLine)) g.DrawRectangle(p, head);
            int ty = head.Y + head.Height / 2;
            using (var b = new SolidBrush(CHeadText))
            {
                // The triangle points right when folded and down when open.
                var tri = sl.Folded ? new[] { new Point(16, ty - 5), new Point(22, ty), new Point(16, ty + 5) } : new[] { new Point(14, ty - 3), new Point(24, ty - 3), new Point(19, ty + 3) };
                g.FillPolygon(b, tri);
                g.DrawString("程序段 " + (sl.Index + 1) + ":  " + (sec.Name ?? ""), FTitle, b, new Rectangle(30, head.Y, head.Width - 100, head.Height), PinLeft);
            }
            // A tag on the right of the header shows the section's language.
            var chip = new Rectangle(head.Right - 52, head.Y + 4, 42, head.Height - 8);
            using (var b = new SolidBrush(sec.IsScl ? CAccent : CRail)) g.FillRectangle(b, chip);
            g.DrawString(sec.IsScl ? "SCL" : "LAD", FChip, Brushes.White, chip, Center);
            if (sl.Folded) return;
            if (sec.IsScl) { PaintScl(g, L, sl); return; }
            if (sl.Rungs.Count == 0)
                using (var b = new SolidBrush(CSub)) g.DrawString("（空程序段：用“添加梯级”加入梯级）", FSub, b, new Rectangle(NumW, sl.CodeY, L.W - NumW, sl.CodeH), PinLeft);
            foreach (var rl in sl.Rungs) PaintRung(g, L, rl);
        }

        private void PaintScl(Graphics g, LayoutInfo L, SectionLayout sl)
        {
            var r = new Rectangle(NumW, sl.CodeY, L.W - NumW - 16, sl.CodeH);
            g.FillRectangle(Brushes.White, r);
            using (var p = new Pen(CLine)) g.DrawRectangle(p, r);
            // While the inline editor covers this section only the frame is painted; the text box
            // shows the text itself.
            if (sl.Section == _sclInlineSec) return;
            string src = sl.Section.SclSource ?? "";
            // Carriage returns are stripped so CRLF text splits into the same lines as LineCount
            // counts.
            var lines = src.Replace("\r", "").Split('\n');
            using (var num = new SolidBrush(CNum))
            using (var txt = new SolidBrush(CLabel))
                for (int i = 0; i < lines.Length; i++)
                {
                    // Lines step by SclLineH from 4 pixels below the frame, matching the height
                    // LayoutView reserved.
                    int y = r.Y + 4 + i * SclLineH;
                    g.DrawString((i + 1).ToString(), FNum, num, new Rectangle(r.X, y, 32, SclLineH), PinRight);
                    g.DrawString(lines[i], SclEditFont, txt, r.X + 40, y);
                }
            if (src.Length == 0)
                using (var b = new SolidBrush(CSub)) g.DrawString("（点击输入 SCL 程序）", FSub, b, r.X + 60, r.Y + 4);
        }

        private bool Flow(string key)
        {
            double v;
            // On only when a probe table exists, the key is in it and the value is non-zero.
            return _probes != null && key != null && _probes.TryGetValue(key, out v) && v != 0;
        }

        /// <summary>The compiler's probe key: block name / section index / rung in section . output.</summary>
        private string OutProbe(RungLayout rl, int outIdx)
        {
            // Example: editing FB1, rung 2 of section 1, output 0 gives OutKey(2, 0, "FB1/1/"); in
            // the main view the main label takes FB1's place.
            return LsCompiler.OutKey(rl.Local, outIdx, (_editBlock == null ? _project.MainLabel() : _editBlock.Name) + "/" + rl.Section + "/");
        }

        /// <summary>
        /// Power flow comes from the output probes alone: the flow after the stages is the probe of
        /// an output fed by it directly (the main output or a parallel one, without conditions);
        /// when it is on, every single stage outside a span conducts, and every output shows its own
        /// probe. Contacts of a parallel stage or a span are not known one by one and stay uncoloured.
        /// </summary>
        private void PaintRung(Graphics g, LayoutInfo L, RungLayout rl)
        {
            var r = rl.Rung;
            int bottom = rl.Y + rl.H - 6;
            // Nothing is drawn live unless monitoring is on and the runtime is running; rail is
            // the state of the left rail.
            bool rail = _monitoring && _running;
            using (var b = new SolidBrush(CNum)) g.DrawString((rl.Local + 1).ToString(), FNum, b, new Rectangle(0, rl.Cy - 10, NumW, 20), Center);
            using (var p = new Pen(CRail, 3f))
            {
                g.DrawLine(p, RailL, rl.Y + 6, RailL, bottom);
                g.DrawLine(p, L.RailR, rl.Y + 6, L.RailR, bottom);
            }
            var nodes = r.Nodes();
            bool main = false;
            foreach (var nb in rl.Boxes)
            {
                var n = nodes[nb.Index];
                // The first output fed straight from the bus (index 0 or parallel) with no
                // condition and an empty B decides main; the loop stops there whether that output
                // is live or not, and main stays false when there is none.
                if (n.Output != null && (n.OutputIndex == 0 || n.IsParallel) && n.Output.Cond == null && string.IsNullOrEmpty(n.Output.B)) { main = rail && Flow(OutProbe(rl, n.OutputIndex)); break; }
            }
            // The same bus position as LayoutRung: 12 pixels after the right edge of the widest
            // stage.
            int bus = RailL + 24 + StagesWidth(rl), x = RailL;
            for (int s = 0; s < r.Stages.Count; s++)
            {
                var st = r.Stages[s];
                // The first box found for stage s supplies its x and width, which all rows of the
                // stage share.
                NodeBox first = rl.Boxes.Find(nb => nb.IsStage && nodes[nb.Index].StageIndex == s + 1);
                // The first stage is fed by the rail, later ones by main.
                bool input = s == 0 ? rail : main, spanned = r.Spans != null && r.Spans.Exists(sp => sp.From <= s && s <= sp.To);
                // Only a single-row stage outside every span shows its right side live.
                bool output = main && st.Items.Count == 1 && !spanned;
                Wire(g, x, first.X, rl.Cy, input);
                for (int p = 0; p < st.Items.Count; p++)
                    DrawItem(g, st.Items[p], first.X, first.W, rl.Cy + p * RowH, input, output);
                if (st.Items.Count > 1)
                {
                    // Parallel rows are joined by vertical wires on both sides; the right one is
                    // live only when main is on and the stage is not inside a span.
                    Wire(g, first.X, first.X, rl.Cy, input, rl.Cy + (st.Items.Count - 1) * RowH);
                    Wire(g, first.X + first.W, first.X + first.W, rl.Cy, main && !spanned, rl.Cy + (st.Items.Count - 1) * RowH);
                }
                x = first.X + first.W;
            }
            // Wire from the last stage to the bus; without stages the rail feeds the bus directly.
            Wire(g, x, bus, rl.Cy, r.Stages.Count == 0 ? rail : main);
            int lastBusRow = 0, prevRight = 0, chainEnd = r.Chain == null ? 0 : r.Chain.Count;
            bool prevLive = false;
            foreach (var nb in rl.Boxes)
            {
                if (nb.IsStage) continue;
                var n = nodes[nb.Index];
                var o = n.Output;
                int cy = rl.Cy + nb.Row * RowH;
                // Each output is coloured by its own probe.
                bool live = rail && Flow(OutProbe(rl, n.OutputIndex));
                bool chained = n.OutputIndex > 0 && !n.IsParallel;
                // A chained output without condition is fed by its own flow, with a condition by
                // the previous output's flow; outputs from the bus are fed by main, or by the rail
                // when there are no stages.
                bool src = chained ? (o.Cond == null ? live : prevLive) : (r.Stages.Count == 0 ? rail : main);
                // Chained outputs connect from the previous output's right edge; bus outputs are
                // wired from the bus, and the lowest such row is kept for the vertical bus drawn
                // afterwards.
                if (chained) Wire(g, prevRight, nb.CondStartX, cy, src);
                else { Wire(g, bus, nb.CondStartX, cy, src); lastBusRow = Math.Max(lastBusRow, nb.Row); }
                int cx = nb.CondStartX;
                if (o.Cond != null)
                    foreach (var st in o.Cond)
                    {
                        // A condition contact's right side is live only when its stage has one row
                        // and its output is live.
                        for (int p = 0; p < st.Items.Count; p++) DrawItem(g, st.Items[p], cx, CellW, cy + p * RowH, src, live && st.Items.Count == 1);
                        if (st.Items.Count > 1)
                        {
                            Wire(g, cx, cx, cy, src, cy + (st.Items.Count - 1) * RowH);
                            Wire(g, cx + CellW, cx + CellW, cy, live, cy + (st.Items.Count - 1) * RowH);
                        }
                        cx += CellW;
                    }
                // From the end of the condition contacts to the output cell.
                Wire(g, cx, nb.X, cy, live);
                DrawOutput(g, o, nb, cy, live);
                // Out and Chain are in series on the first row: only the last of them reaches the rail.
                if (n.IsParallel || n.OutputIndex == chainEnd) Wire(g, nb.X + nb.W, L.RailR, cy, live);
                prevRight = nb.X + nb.W;
                prevLive = live;
            }
            // The bus runs from the main wire down to the lowest bus-fed output row.
            Wire(g, bus, bus, rl.Cy, r.Stages.Count == 0 ? rail : main, rl.Cy + lastBusRow * RowH);
            foreach (var sb in rl.Spans)
            {
                var sp = r.Spans[sb.Index];
                // A span's fork is live from the rail or main, but its join and the wires between
                // its contacts are drawn in the idle colour.
                bool input = sp.From == 0 ? rail : main;
                Wire(g, sb.ForkX, sb.ForkX, rl.Cy, input, sb.Cy);
                Wire(g, sb.JoinX, sb.JoinX, rl.Cy, false, sb.Cy);
                int sx = sb.ForkX;
                // Only the first contact's input side can be live; every contact's output side is
                // idle.
                foreach (var it in sp.Items) { DrawItem(g, it, sx, CellW, sb.Cy, sx == sb.ForkX && input, false); sx += CellW; }
                Wire(g, sx, sb.JoinX, sb.Cy, false);
            }
        }

        private static int StagesWidth(RungLayout rl)
        {
            // Right edge of the widest stage minus the stage start; 0 with no stages. Example:
            // widths 96, 192, 96 give a right edge of 446 and 384.
            int right = RailL + 12;
            foreach (var nb in rl.Boxes) if (nb.IsStage) right = Math.Max(right, nb.X + nb.W);
            return right - RailL - 12;
        }

        /// <summary>A horizontal wire at cy from x1 to x2, or a vertical one from cy to y2.</summary>
        private static void Wire(Graphics g, int x1, int x2, int cy, bool live, int y2 = int.MinValue)
        {
            // Horizontal wires are drawn only left to right and vertical ones only downward; a
            // reversed or zero-length pair draws nothing. int.MinValue marks "no y2".
            using (var p = new Pen(live ? CLive : CWire, live ? 2.4f : 1.6f))
                if (y2 == int.MinValue) { if (x2 > x1) g.DrawLine(p, x1, cy, x2, cy); }
                else if (y2 > cy) g.DrawLine(p, x1, cy, x1, y2);
        }

        /// <summary>操作数标签：监控表里的变量名下方，上方另给其地址。</summary>
        private void DrawOperand(Graphics g, string a, int x, int w, int y)
        {
            if (string.IsNullOrEmpty(a))
            {
                // An empty operand shows a red placeholder on the name line.
                using (var b = new SolidBrush(CUnsup)) g.DrawString("<??.?>", FAddr, b, new Rectangle(x, y + 10, w, 16), AddrFmt);
                return;
            }
            // The address line appears only for names found in the watch list, compared without
            // case; other operands show their name alone.
            var item = _watchItems == null ? null : _watchItems.Find(wi => string.Equals(wi.Name, a, StringComparison.OrdinalIgnoreCase));
            if (item != null)
                using (var b = new SolidBrush(CSub)) g.DrawString("%" + item.Address, FAddr2, b, new Rectangle(x, y, w, 12), AddrFmt);
            using (var b = new SolidBrush(CLabel)) g.DrawString(a, FAddr, b, new Rectangle(x, y + 10, w, 16), AddrFmt);
        }

        private void DrawItem(Graphics g, LsItem it, int x, int w, int cy, bool liveIn, bool liveOut)
        {
            int cx = x + w / 2;
            // A wire item is one plain conductor. Contacts leave a 20-pixel gap at the cell
            // centre, the left half coloured by the incoming flow and the right half by the
            // outgoing.
            if (it.T == "wire") { Wire(g, x, x + w, cy, liveIn); return; }
            Wire(g, x, cx - 10, cy, liveIn);
            Wire(g, cx + 10, x + w, cy, liveOut);
            using (var p = new Pen(liveOut ? CLive : CSym, 2f))
            using (var b = new SolidBrush(liveOut ? CLive : CSym))
            {
                if (it.T == "cmp")
                {
                    // A comparison is a 36x26 box instead of contact bars, with the operator on
                    // top, its data type below, the left operand above the cell and the right one
                    // under it.
                    var box = new Rectangle(cx - 18, cy - 13, 36, 26);
                    g.FillRectangle(Brushes.White, box);
                    g.DrawRectangle(p, box);
                    g.DrawString(LsTypes.BoxText(it.Op, "", "", ""), FLbl, b, new Rectangle(box.X, box.Y, box.Width, 15), Center);
                    using (var t = new SolidBrush(CSub)) g.DrawString(LsTypes.CmpDtName(it.Cdt), FTiny, t, new Rectangle(box.X - 4, box.Y + 13, box.Width + 8, 12), Center);
                    // The wires are redrawn up to the box's wider edges, 18 pixels from the
                    // centre.
                    Wire(g, x, cx - 18, cy, liveIn);
                    Wire(g, cx + 18, x + w, cy, liveOut);
                    DrawOperand(g, it.A, x, w, cy - 40);
                    using (var t = new SolidBrush(CLabel)) g.DrawString(string.IsNullOrEmpty(it.B) ? "<??.?>" : it.B, FAddr, t, new Rectangle(x, cy + 14, w, 16), AddrFmt);
                    return;
                }
                // Two vertical bars form every non-comparison contact; the kind adds a slash or a
                // letter between them, and unknown kinds get a red question mark.
                g.DrawLine(p, cx - 10, cy - 11, cx - 10, cy + 11);
                g.DrawLine(p, cx + 10, cy - 11, cx + 10, cy + 11);
                switch (it.T)
                {
                    case "nc": g.DrawLine(p, cx - 7, cy + 9, cx + 7, cy - 9); break;
                    case "not": g.DrawString("NOT", FNot, b, new Rectangle(cx - 10, cy - 6, 20, 12), Center); break;
                    case "p": g.DrawString("P", FNot, b, new Rectangle(cx - 10, cy - 6, 20, 12), Center); break;
                    case "n": g.DrawString("N", FNot, b, new Rectangle(cx - 10, cy - 6, 20, 12), Center); break;
                    case "no": break;
                    default:
                        using (var u = new SolidBrush(CUnsup)) g.DrawString("?", FNot, u, new Rectangle(cx - 10, cy - 6, 20, 12), Center);
                        break;
                }
            }
            // NOT has no operand label.
            if (it.T != "not") DrawOperand(g, it.A, x, w, cy - 40);
        }

        /// <summary>
        /// Coils are drawn as ( ), (S), (R), (/). Anything else is a box: a call (library blocks such
        /// as TON in the library colours), a command box (red when LsTypes has no implementation
        /// for it) or an output kind this editor does not know.
        /// </summary>
        private void DrawOutput(Graphics g, LsOutput o, NodeBox nb, int cy, bool live)
        {
            // cx is the centre fixed in LayoutRung for leading chain outputs, or against the rail
            // by LayoutView for the rest.
            int cx = nb.OutCxFix;
            if (!IsBox(o))
            {
                Wire(g, nb.X, cx - 11, cy, live);
                Wire(g, cx + 11, nb.X + nb.W, cy, live);
                using (var p = new Pen(live ? CLive : CSym, 2f))
                {
                    // Two 140-degree arcs form the coil's round brackets, leaving gaps at top and
                    // bottom for the wire and the mark.
                    g.DrawArc(p, cx - 11, cy - 11, 22, 22, 110, 140);
                    g.DrawArc(p, cx - 11, cy - 11, 22, 22, -70, 140);
                }
                // A plain coil has no mark.
                string mark = o.T == "set" ? "S" : o.T == "rset" ? "R" : o.T == "ro_bool" ? "/" : null;
                if (mark != null) using (var b = new SolidBrush(live ? CLive : CSym)) g.DrawString(mark, FNot, b, new Rectangle(cx - 10, cy - 6, 20, 12), Center);
                DrawOperand(g, o.A, nb.X, nb.W, cy - 40);
                return;
            }
            // Red when the output is flagged unsupported, of kind "un", or a command LsTypes has
            // no box for.
            bool unsup = o.Unsup || o.T == "un" || (o.T == "cmd" && !LsTypes.BoxImplemented(o.Cmd ?? ""));
            bool lib = !unsup && o.T == "call" && LsTypes.IsLibraryCmd(o.A ?? "");
            // Position of "_TO_" in the command name; a match after at least one character marks a
            // conversion.
            int conv = (o.Cmd ?? "").IndexOf("_TO_", StringComparison.Ordinal);
            // Example: INT_TO_REAL is titled by ConvLabel("INT", "REAL"); other commands show
            // their name, calls the called block, MOVE its name and unknown kinds their T.
            string title = o.T == "call" ? o.A : o.T == "mog" ? "MOVE" : o.T == "cmd" ? (conv > 0 ? LsTypes.ConvLabel(o.Cmd.Substring(0, conv), o.Cmd.Substring(conv + 4)) : o.Cmd) : o.T;
            // The box is inset 8 pixels on each side of the output cell and is as tall as BoxH.
            var box = new Rectangle(nb.X + 8, cy - 14, nb.W - 16, BoxH(o));
            using (var b = new SolidBrush(unsup ? CUnsupBg : lib ? CLibBg : Color.White)) g.FillRectangle(b, box);
            using (var p = new Pen(unsup ? CUnsup : live ? CLive : CSym, 1.6f)) g.DrawRectangle(p, box);
            using (var b = new SolidBrush(unsup ? CUnsup : lib ? CLibText : CHeadText))
                g.DrawString(title ?? "", FTitle, b, new Rectangle(box.X, box.Y + 2, box.Width, 16), AddrFmt);
            Wire(g, nb.X, box.X, cy, live);
            // A relay box hands its result (a timer's Q), not its input, to what follows.
            Wire(g, box.Right, nb.X + nb.W, cy, live && o.R != "relay");
            var pins = new List<string>();
            // Command and MOVE boxes show IN and OUT pins; calls list each argument, with "…" for
            // an empty value.
            if (o.T == "cmd") { pins.Add("IN  " + (o.Src ?? "")); pins.Add("OUT  " + (o.Dst ?? "")); }
            else if (o.T == "mog") { pins.Add("IN  " + (o.C ?? "")); pins.Add("OUT  " + (o.D ?? "")); }
            else if (o.Args != null) foreach (var a in o.Args) pins.Add(a.Name + "  " + (string.IsNullOrEmpty(a.Value) ? "…" : a.Value));
            using (var b = new SolidBrush(CLabel))
                for (int i = 0; i < pins.Count; i++)
                    g.DrawString(pins[i], FTiny, b, new Rectangle(box.X + 4, box.Y + 20 + i * 14, box.Width - 8, 14), PinLeft);
        }

        private void Canvas_MouseDown(object sender, MouseEventArgs e)
        {
            // Clicking the canvas while editing SCL commits the text as an undo step first.
            if (_sclInline.Focused) CloseScl(true);
            ActiveControl = null;
            Focus();
            _canvas.Focus();   // Mono keeps the focus in the hidden SCL text box and lets only the canvas take it
            if (_editDb != null) { DbMouseDown(e); return; }
            var hit = HitTest(e.Location);
            if (hit == null) { ClearSelection(); _canvas.Invalidate(); return; }
            // Ctrl-click toggles rung cells in the multi-selection; the current cell is added
            // first, so the cell selected by the previous plain click joins the set. Headers, code
            // areas and empty areas ignore Ctrl.
            if ((ModifierKeys & Keys.Control) != 0 && !hit.Header && !hit.Scl && !hit.EmptySection && hit.R >= 0)
            {
                var cur = Sel();
                if (RungOf(cur) != null && !_multiSel.Exists(m => Same(m, cur))) _multiSel.Add(cur);
                int i = _multiSel.FindIndex(m => Same(m, hit));
                if (i >= 0) _multiSel.RemoveAt(i); else _multiSel.Add(hit);
            }
            else _multiSel.Clear();
            Select(hit);
            // A click in the header's first 30 pixels toggles the fold; folding is view state and
            // is not committed.
            if (hit.Header && e.X < 30)
            {
                var s = SecAt(hit.Section);
                if (!_folded.Remove(s)) _folded.Add(s);
                CloseScl(true);
                SizeCanvas();
            }
            // Clicking the code area opens the inline editor over it.
            if (hit.Scl) OpenScl(hit.Section);
            _canvas.Invalidate();
        }

        private void Canvas_DoubleClick(object sender, EventArgs e)
        {
            if (_editDb != null) { DbDoubleClick(); return; }
            var c = Sel();
            // DoubleClick carries no coordinates, so the mouse position is read now; MouseDown has
            // already selected the cell.
            var hit = HitTest(_canvas.PointToClient(MousePosition));
            if (hit != null && hit.Header) RenameSection(hit.Section);
            else if (RungOf(c) != null && !c.WholeRung) EditSelected();
        }

        #endregion

        #region 数据块表

        /// <summary>
        /// Types the type dialog accepts besides arrays; BOOL and STRUCT have a TypeSize of 0,
        /// STRUCT taking no bytes of its own.
        /// </summary>
        private static readonly string[] DbTypes = { "BOOL", "BYTE", "CHAR", "INT", "WORD", "DINT", "DWORD", "REAL", "LREAL", "S7STRING", "STRUCT" };
        private static readonly string[] DbHeads = { "#", "名称", "数据类型", "偏移量", "地址", "字节" };

        /// <summary>
        /// Sum of DbColW, 708 pixels.
        /// </summary>
        private static int DbTableW() { int w = 0; foreach (var c in DbColW) w += c; return w; }

        private static int TypeSize(string t)
        {
            // Byte size of a scalar type; BOOL, STRUCT and unknown names return 0.
            switch (t)
            {
                case "BYTE": case "CHAR": return 1;
                case "INT": case "WORD": return 2;
                case "DINT": case "DWORD": case "REAL": return 4;
                case "LREAL": return 8;
                case "S7STRING": return 256;
                default: return 0;
            }
        }

        /// <summary>"ARRAY[lo..hi] OF T" with a known element type; anything else is not an array.</summary>
        private static bool ParseArray(string t, out int lo, out int hi, out string elem)
        {
            lo = hi = 0; elem = null;
            // Bounds may be negative and case is ignored; the element type must be BOOL or have a
            // byte size. Example: "ARRAY[0..9] OF INT" gives 0, 9 and INT; "ARRAY[3..1] OF INT"
            // and "ARRAY[0..1] OF STRUCT" fail.
            var m = System.Text.RegularExpressions.Regex.Match(t ?? "", @"^ARRAY\s*\[\s*(-?\d+)\s*\.\.\s*(-?\d+)\s*\]\s*OF\s+(\w+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            lo = int.Parse(m.Groups[1].Value); hi = int.Parse(m.Groups[2].Value); elem = m.Groups[3].Value.ToUpperInvariant();
            return hi >= lo && (elem == "BOOL" || TypeSize(elem) > 0);
        }

        /// <summary>
        /// Plain types must match DbTypes exactly, so callers pass upper-case text.
        /// </summary>
        private static bool ValidDbType(string t) { int lo, hi; string e; return Array.IndexOf(DbTypes, t) >= 0 || ParseArray(t, out lo, out hi, out e); }

        /// <summary>
        /// Offsets as in a standard (not optimized) S7 data block: BOOLs take consecutive bits,
        /// every other member starts on the next even byte, a STRUCT starts where its members
        /// (named "struct.member") begin, and an array takes its elements' room. A BOOL member
        /// keeps its address as DB&lt;n&gt;.&lt;byte&gt;.&lt;bit&gt;.
        /// </summary>
        private static void DbAssign(LsDataBlock db)
        {
            int off = 0, bit = 0;
            foreach (var m in db.Members)
            {
                string t = (m.Type ?? "").ToUpperInvariant();
                if (t == "BOOL")
                {
                    m.Offset = off; m.Bit = bit; m.Address = "DB" + db.Number + "." + off + "." + bit;
                    // Example: BOOL, BOOL, INT give 0.0 and 0.1; the INT then closes byte 0 and
                    // aligns to byte 2. Eight BOOLs in a row fill one byte and the ninth starts
                    // byte 1 at bit 0.
                    if (++bit == 8) { bit = 0; off++; }
                    continue;
                }
                // Any other member ends a run of BOOLs by moving to the next whole byte.
                if (bit > 0) { off++; bit = 0; }
                int lo, hi; string e;
                bool arr = ParseArray(t, out lo, out hi, out e);
                // One-byte types skip the even alignment, arrays always align. Example: a BYTE at
                // 3 stays at 3, a WORD at 3 moves to 4.
                if (TypeSize(t) != 1 || arr) off = (off + 1) & ~1;
                // Only BOOL members keep an address string; the table derives the others with
                // DbAddr.
                m.Offset = off; m.Bit = 0; m.Address = null;
                // BOOL arrays take whole bytes, 10 elements giving (9 + 8) / 8 = 2; INT[0..9]
                // takes 20.
                if (arr) off += e == "BOOL" ? (hi - lo + 8) / 8 : (hi - lo + 1) * TypeSize(e);
                else off += TypeSize(t);
            }
        }

        private static string DbAddr(LsDataBlock db, string type, int off, int bit)
        {
            // Chosen by byte size: size 0 gives an address only for BOOL, and sizes other than 1,
            // 2 and 4 use the DBB form. Example: DB3 with a DINT at 4 gives DB3.DBD4.
            switch (TypeSize(type))
            {
                case 0: return type == "BOOL" ? "DB" + db.Number + ".DBX" + off + "." + bit : "";
                case 1: return "DB" + db.Number + ".DBB" + off;
                case 2: return "DB" + db.Number + ".DBW" + off;
                case 4: return "DB" + db.Number + ".DBD" + off;
                default: return "DB" + db.Number + ".DBB" + off;
            }
        }

        /// <summary>
        /// The "Static" section row, the members (a member named "a.b" is a child of the STRUCT
        /// "a"; folded groups hide their children), array elements when the array is open, and a
        /// last row to add a member.
        /// </summary>
        private List<DbRow> BuildDbRows()
        {
            var rows = new List<DbRow>();
            // The section row is expanded unless its key is in _dbFold; collapsed, the table shows
            // it and the add row only.
            var sec = new DbRow { IsSection = true, Name = "Static", Key = "static", Expanded = !_dbFold.Contains("static"), Children = new List<DbRow>(), LineNo = 0 };
            rows.Add(sec);
            var members = _editDb.Members ?? (_editDb.Members = new List<LsDbMember>());
            var groups = new Dictionary<string, DbRow>();
            for (int i = 0; sec.Expanded && i < members.Count; i++)
            {
                var m = members[i];
                string name = m.Name ?? "", t = (m.Type ?? "").ToUpperInvariant();
                int dot = name.LastIndexOf('.');
                DbRow parent;
                // A dotted name joins the STRUCT row named by its prefix only if that STRUCT came
                // earlier in the list; otherwise the row sits directly under the section.
                if (dot < 0 || !groups.TryGetValue(name.Substring(0, dot), out parent)) parent = sec;
                // The row shows only the part after the last dot; the full name is its Key.
                var r = new DbRow { Level = parent.Level + 1, Name = dot < 0 ? name : name.Substring(dot + 1), Type = m.Type, Offset = m.Offset, Bit = m.Bit, Address = DbAddr(_editDb, t, m.Offset, m.Bit), Key = name, LineNo = i + 1, Member = m, Children = new List<DbRow>() };
                parent.Children.Add(r);
                r.IsGroup = t == "STRUCT";
                r.IsArray = ParseArray(t, out r.ArrLo, out r.ArrHi, out r.ElemType);
                // STRUCT rows are registered so later dotted members can attach to them.
                if (r.IsGroup) { r.Expanded = !_dbFold.Contains(name); groups[name] = r; }
                if (r.IsArray)
                {
                    // Arrays start closed unless their name is in _dbOpen.
                    r.Expanded = _dbOpen.Contains(name);
                    r.ElemSize = r.ElemType == "BOOL" ? 0 : TypeSize(r.ElemType);
                    for (int k = r.ArrLo; k <= r.ArrHi; k++)
                    {
                        // BOOL elements pack eight per byte, others step by the element size.
                        // Example: ARRAY[1..5] OF INT at offset 10: element [3] is n 2, offset 14.
                        int n = k - r.ArrLo, off = r.ElemSize == 0 ? m.Offset + n / 8 : m.Offset + n * r.ElemSize, bit = r.ElemSize == 0 ? n % 8 : 0;
                        r.Children.Add(new DbRow { Level = r.Level + 1, Name = "[" + k + "]", Type = r.ElemType, Offset = off, Bit = bit, Address = DbAddr(_editDb, r.ElemType, off, bit), Key = name + "[" + k + "]", IsArrayElem = true, Member = m });
                    }
                }
            }
            // Children are built even under collapsed rows; Flatten leaves those out.
            Flatten(sec, rows);
            // The last row has no Member; DbDoubleClick uses that to add a member.
            rows.Add(new DbRow { Level = 1, Name = "<新增>", LineNo = members.Count + 1, Key = "" });
            return rows;
        }

        private static void Flatten(DbRow parent, List<DbRow> rows)
        {
            // Depth first, so every row directly follows its parent or previous sibling's subtree.
            if (!parent.Expanded) return;
            foreach (var c in parent.Children) { rows.Add(c); Flatten(c, rows); }
        }

        private void PaintDb(Graphics g)
        {
            // Rebuilt here only when SizeCanvas has not yet made the cache.
            var rows = _dbRowCache ?? (_dbRowCache = BuildDbRows());
            int x0 = 12, y = 12;
            using (var b = new SolidBrush(CHeadText))
                g.DrawString(_editDb.Name + "  [DB" + _editDb.Number + "]", FTitle, b, x0, y - 2);
            y += 22;
            // The header row sits at y 34 and data rows follow one DbRowH each; DbHit uses the
            // same offsets.
            var head = new Rectangle(x0, y, DbTableW(), DbRowH);
            using (var b = new SolidBrush(CHeadBg)) g.FillRectangle(b, head);
            int x = x0;
            using (var b = new SolidBrush(CHeadText))
                for (int c = 0; c < DbColW.Length; c++) { g.DrawString(DbHeads[c], FUi, b, new Rectangle(x + 4, y + 5, DbColW[c] - 8, DbRowH - 6), DbCellFmt); x += DbColW[c]; }
            using (var line = new Pen(CLine))
            using (var text = new SolidBrush(CLabel))
            using (var sub = new SolidBrush(CSub))
            using (var active = new SolidBrush(CHeadBgActive))
            using (var section = new SolidBrush(CHeadBg))
                for (int i = 0; i < rows.Count; i++)
                {
                    var r = rows[i];
                    int ry = y + (i + 1) * DbRowH;
                    var rr = new Rectangle(x0, ry, DbTableW(), DbRowH);
                    // The selected row is tinted, the section row grey, the rest white.
                    g.FillRectangle(i == _dbSelRow ? active : r.IsSection ? section : Brushes.White, rr);
                    g.DrawLine(line, rr.X, rr.Bottom - 1, rr.Right, rr.Bottom - 1);
                    x = x0;
                    // Offset and size stay empty for the section and add rows, and size also for
                    // STRUCT rows.
                    var cells = new[] { r.LineNo > 0 ? r.LineNo.ToString() : "", r.Name, r.Type ?? "",
                        r.IsSection || r.Member == null ? "" : r.Offset + "." + r.Bit, r.Address ?? "", r.IsSection || r.Member == null || r.IsGroup ? "" : RowSize(r) };
                    for (int c = 0; c < cells.Length; c++)
                    {
                        // The name column indents 14 pixels per level plus 14 for the triangle.
                        int indent = c == 1 ? r.Level * 14 + 14 : 0;
                        if (c == 1 && (r.IsSection || r.IsGroup || r.IsArray))
                        {
                            int ty = ry + DbRowH / 2, tx = x + r.Level * 14 + 4;
                            var tri = r.Expanded ? new[] { new Point(tx, ty - 3), new Point(tx + 8, ty - 3), new Point(tx + 4, ty + 3) } : new[] { new Point(tx + 2, ty - 4), new Point(tx + 7, ty), new Point(tx + 2, ty + 4) };
                            g.FillPolygon(sub, tri);
                        }
                        g.DrawString(cells[c], c == 1 && r.IsSection ? FTitle : FUi, r.Member == null && !r.IsSection ? sub : text,
                            new Rectangle(x + 4 + indent, ry + 5, DbColW[c] - 8 - indent, DbRowH - 6), c == 0 || c == 3 || c == 5 ? DbNumFmt : DbCellFmt);
                        x += DbColW[c];
                    }
                }
        }

        private static string RowSize(DbRow r)
        {
            string t = (r.Type ?? "").ToUpperInvariant();
            if (t == "BOOL") return "0.1";
            // Example: ARRAY[0..9] OF BOOL shows 2, ARRAY[0..9] OF INT 20; BOOL shows 0.1 for a
            // single bit.
            if (r.IsArray) return r.ElemSize == 0 ? ((r.ArrHi - r.ArrLo + 8) / 8).ToString() : ((r.ArrHi - r.ArrLo + 1) * r.ElemSize).ToString();
            return TypeSize(t).ToString();
        }

        /// <summary>Row and column under a point of the table, or -1.</summary>
        private int DbHit(Point p, out int col)
        {
            col = -1;
            // Example: y 88 gives (88 - 34 - 24) / 24 = 1, the second data row; points above the
            // first data row or below the last return -1.
            int x = 12, row = (p.Y - 34 - DbRowH) / DbRowH;
            if (p.Y < 34 + DbRowH || _dbRowCache == null || row >= _dbRowCache.Count) return -1;
            // col stays -1 for a point left or right of every column.
            for (int c = 0; c < DbColW.Length; c++) { if (p.X >= x && p.X < x + DbColW[c]) col = c; x += DbColW[c]; }
            return row;
        }

        private void DbMouseDown(MouseEventArgs e)
        {
            int col;
            _dbSelRow = DbHit(e.Location, out col);
            if (_dbSelRow >= 0 && col == 1)
            {
                var r = _dbRowCache[_dbSelRow];
                // Only a click in the triangle zone toggles. Example: a level-1 row toggles for x
                // below 12 + 36 + 14 + 16 = 78.
                if ((r.IsSection || r.IsGroup || r.IsArray) && e.X < 12 + DbColW[0] + r.Level * 14 + 16)
                {
                    // Arrays open through _dbOpen, sections and STRUCTs close through _dbFold,
                    // matching their defaults.
                    var set = r.IsArray ? _dbOpen : _dbFold;
                    if (!set.Remove(r.Key)) set.Add(r.Key);
                    // SizeCanvas rebuilds the rows with the new fold state.
                    SizeCanvas();
                }
            }
            _canvas.Invalidate();
        }

        /// <summary>双击：名称列改名、类型列改类型、末行新增成员。</summary>
        private void DbDoubleClick()
        {
            int col;
            int row = DbHit(_canvas.PointToClient(MousePosition), out col);
            if (row < 0) return;
            var r = _dbRowCache[row];
            // The add row has no Member and is not the section row.
            if (r.Member == null && !r.IsSection) { AddDbMember(); return; }
            // The section row and array elements are not editable.
            if (r.Member == null || r.IsArrayElem) return;
            if (col == 1)
                using (var f = new InputBox("成员名称", "名称：", r.Name))
                    if (f.ShowDialog(this) == DialogResult.OK) RenameDbMember(r.Member, f.Value.Trim());
            // Types are upper-cased before the check.
            if (col == 2)
                using (var f = new InputBox("数据类型", "类型（" + string.Join("、", DbTypes) + "，或 ARRAY[0..9] OF INT）：", r.Member.Type))
                    if (f.ShowDialog(this) == DialogResult.OK) SetDbMemberType(r.Member, f.Value.Trim().ToUpperInvariant());
        }

        /// <summary>
        /// Adds a BOOL member after the selected one; with a STRUCT selected the member becomes
        /// its child.
        /// </summary>
        private void AddDbMember()
        {
            var members = _editDb.Members;
            // The selected row is read from the cache before it is rebuilt.
            var sel = _dbSelRow >= 0 && _dbSelRow < _dbRowCache.Count ? _dbRowCache[_dbSelRow] : null;
            string prefix = "";
            int at = members.Count;
            if (sel != null && sel.Member != null && !sel.IsArrayElem)
            {
                at = members.IndexOf(sel.Member) + 1;
                int dot = sel.Member.Name.LastIndexOf('.');
                // Example: with the STRUCT Motor selected and members Motor.On and Motor.Speed
                // after it, the prefix is "Motor.", the new member goes behind Motor.Speed and is
                // named Motor.Static_1.
                prefix = sel.IsGroup ? sel.Member.Name + "." : dot < 0 ? "" : sel.Member.Name.Substring(0, dot + 1);
                // After a STRUCT or a member of one, the new member goes behind the group's last member.
                while (at < members.Count && prefix.Length > 0 && members[at].Name.StartsWith(prefix)) at++;
            }
            // The lowest number not yet used under that prefix.
            int n = 1;
            while (members.Exists(m => m.Name == prefix + "Static_" + n)) n++;
            members.Insert(at, new LsDbMember { Name = prefix + "Static_" + n, Type = "BOOL" });
            // Offsets are recomputed because every member after the insert may move.
            DbAssign(_editDb);
            _dbSelRow = -1;
            Commit();
        }

        private void RenameDbMember(LsDbMember m, string name)
        {
            int dot = m.Name.LastIndexOf('.');
            // Only the last part of the name changes; the parent prefix is kept.
            string full = (dot < 0 ? "" : m.Name.Substring(0, dot + 1)) + name;
            if (!ExternalVars.IsValidIdent(name) || _editDb.Members.Exists(x => x != m && x.Name == full)) { ShowMsg("成员名称无效或已存在：" + name, true); return; }
            // A STRUCT's members are renamed with it. Example: renaming Motor to Pump turns
            // Motor.On into Pump.On.
            foreach (var c in _editDb.Members) if (c.Name.StartsWith(m.Name + ".")) c.Name = full + c.Name.Substring(m.Name.Length);
            m.Name = full;
            Commit();
        }

        private void SetDbMemberType(LsDbMember m, string type)
        {
            // Rejected types leave the member unchanged and no undo step is made.
            if (!ValidDbType(type)) { ShowMsg("不支持的数据类型：" + type, true); return; }
            m.Type = type;
            DbAssign(_editDb);
            Commit();
        }

        /// <summary>删除所选成员；STRUCT 连同其成员。</summary>
        private void DeleteDbMember()
        {
            if (_dbSelRow < 0 || _dbSelRow >= _dbRowCache.Count) return;
            var m = _dbRowCache[_dbSelRow].Member;
            if (m == null || _dbRowCache[_dbSelRow].IsArrayElem) return;
            // The dotted prefix takes nested members at every depth.
            _editDb.Members.RemoveAll(x => x == m || x.Name.StartsWith(m.Name + "."));
            DbAssign(_editDb);
            _dbSelRow = -1;
            Commit();
        }

        #endregion

        #region 行内 SCL 编辑

        private void OpenScl(int section)
        {
            var s = SecAt(section);
            // Reopening the open section does nothing; an editor open on another section is
            // committed first.
            if (s == null || !s.IsScl || s == _sclInlineSec) return;
            CloseScl(true);
            // The text is normalised to CRLF for the editor. _sclInlineSec is still null here, so
            // the TextChanged this raises writes nothing back.
            _sclInline.Text = (s.SclSource ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            _sclInlineSec = s;
            // The line count of the stored text sets the section's height until typing changes it.
            _sclInlineLines = LineCount(s.SclSource);
            // With _sclInlineSec set, SizeCanvas lays out the open section and places the editor
            // through PlaceScl before it is shown.
            SizeCanvas();
            _sclHost.Visible = true;
            _sclInline.Focus();
        }

        /// <summary>The inline editor covers the code area of its section and grows with it.</summary>
        private void PlaceScl()
        {
            if (_sclInlineSec == null) { _sclHost.Visible = false; return; }
            var L = LayoutView();
            var sl = L.Sections.Find(x => x.Section == _sclInlineSec);
            if (sl == null || sl.Folded) { _sclHost.Visible = false; return; }
            // Inset one pixel inside the painted frame.
            _sclHost.Bounds = new Rectangle(NumW + 1, sl.CodeY + 1, L.W - NumW - 18, sl.CodeH - 2);
            _sclGutter.Invalidate();
        }

        /// <summary>Leaving the inline editor records its text as one undo step.</summary>
        private void CloseScl(bool commit)
        {
            if (_sclInlineSec == null) return;
            // Cleared before the Commit so the layout uses the stored text's line count again.
            _sclInlineSec = null;
            _sclHost.Visible = false;
            // Without commit the canvas is only re-laid; the text already typed stays in the
            // section.
            if (commit) Commit(); else SizeCanvas();
        }

        private void SclInline_TextChanged(object sender, EventArgs e)
        {
            if (_sclInlineSec == null) return;
            // Each change is written straight into the section, so SaveJson always holds the typed
            // text; the undo step comes later, from CloseScl.
            _sclInlineSec.SclSource = _sclInline.Text.Replace("\r\n", "\n");
            int lines = LineCount(_sclInlineSec.SclSource);
            // The canvas is re-laid only when the line count changes.
            if (lines != _sclInlineLines) { _sclInlineLines = lines; SizeCanvas(); }
            _sclGutter.Invalidate();
            // Changed fires on every keystroke, even though no undo step is taken.
            RaiseChanged();
        }

        private void SclGutter_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.Clear(CHeadBg);
            using (var b = new SolidBrush(CNum))
                for (int i = 0; i < Math.Max(1, _sclInlineLines); i++)
                {
                    // Numbers follow the editor's real line positions; a line without a first
                    // character falls back to a fixed step of SclLineH.
                    int idx = _sclInline.GetFirstCharIndexFromLine(i);
                    int y = idx >= 0 ? _sclInline.GetPositionFromCharIndex(idx).Y : i * SclLineH;
                    e.Graphics.DrawString((i + 1).ToString(), FNum, b, new Rectangle(0, y, _sclGutter.Width - 6, SclLineH), PinRight);
                }
        }

        /// <summary>
        /// Ctrl+Space opens the completion menu. Enter at the end of a statement line adds the
        /// missing ';', unless the line ends with one of the SclNoSemiTail words.
        /// </summary>
        private void SclInline_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Space) { ShowSclCompletion(); e.SuppressKeyPress = true; return; }
            if (e.KeyCode != Keys.Enter || e.Modifiers != Keys.None) return;
            // Acts only when the caret is at the end of its line.
            int caret = _sclInline.SelectionStart, line = _sclInline.GetLineFromCharIndex(caret);
            string[] lines = _sclInline.Lines;
            if (line >= lines.Length || caret != _sclInline.GetFirstCharIndexFromLine(line) + lines[line].Length) return;
            string t = lines[line].Trim();
            // Empty lines, lines already ending with a semicolon, comment lines and positions
            // inside a comment or string are left as they are.
            if (t.Length == 0 || t.EndsWith(";") || t.StartsWith("//") || SclCompletion.IsInCommentOrString(_sclInline.Text, caret)) return;
            foreach (var w in SclNoSemiTail) if (t.EndsWith(w, StringComparison.OrdinalIgnoreCase)) return;
            // The semicolon goes in at the caret and Enter is not suppressed, so the new line
            // follows it.
            _sclInline.SelectedText = ";";
        }

        /// <summary>补全候选：监控表变量、关键字、函数、类型，按光标前的单词筛选。</summary>
        private void ShowSclCompletion()
        {
            string text = _sclInline.Text;
            int caret = _sclInline.SelectionStart, start;
            // No completion inside comments or strings.
            if (SclCompletion.IsInCommentOrString(text, caret)) return;
            // start is where the word before the caret begins; a chosen item replaces the text
            // from start to the caret.
            string word = SclCompletion.CurrentWord(text, caret, out start);
            _sclMenu.Items.Clear();
            // At most 12 candidates, built from the compile variables and the current text.
            foreach (var it in SclCompletion.Query(SclCompletion.Build(_external, text), word, 12))
            {
                // Each menu item keeps its own candidate.
                var item = it;
                var mi = new ToolStripMenuItem(it.Display) { ShortcutKeyDisplayString = it.Detail };
                mi.Click += (s, e) =>
                {
                    _sclInline.Select(start, caret - start);
                    _sclInline.SelectedText = item.Insert;
                    _sclInline.SelectionStart += item.CaretOffset;
                    _sclInline.Focus();
                };
                _sclMenu.Items.Add(mi);
            }
            // With no candidates no menu opens.
            if (_sclMenu.Items.Count == 0) return;
            var pt = _sclInline.GetPositionFromCharIndex(caret);
            _sclMenu.Show(_sclInline, new Point(pt.X, pt.Y + SclLineH));
        }

        #endregion

        #region 事件与按键

        private void BindEvents()
        {
            // Contacts go through InsertItem, coils and boxes through InsertOutput; both place the
            // new element relative to the current selection.
            _btnNO.Click += (s, e) => InsertItem(LsItem.No(""));
            _btnNC.Click += (s, e) => InsertItem(LsItem.Nc(""));
            _btnNOT.Click += (s, e) => InsertItem(LsItem.Not());
            _btnRTrig.Click += (s, e) => InsertItem(LsItem.Edge("p", ""));
            _btnFTrig.Click += (s, e) => InsertItem(LsItem.Edge("n", ""));
            _btnWIRE.Click += (s, e) => InsertItem(LsItem.Wire());
            _btnCOIL.Click += (s, e) => InsertOutput(LsOutput.Make("coil", "", 0));
            _btnSET.Click += (s, e) => InsertOutput(LsOutput.Make("set", "", 0));
            _btnRST.Click += (s, e) => InsertOutput(LsOutput.Make("rset", "", 0));
            // Timers take the instance prefix T with pins PT and Q; counters use the prefix C.
            _btnTON.Click += (s, e) => InsertOutput(LibBox("TON", "T", "PT", "Q"));
            _btnTOF.Click += (s, e) => InsertOutput(LibBox("TOF", "T", "PT", "Q"));
            _btnCTU.Click += (s, e) => InsertOutput(LibBox("CTU", "C", "R", "PV", "Q"));
            _btnCTD.Click += (s, e) => InsertOutput(LibBox("CTD", "C", "LD", "PV", "Q"));
            _btnCmpMore.Click += (s, e) => _cmpMenu.Show(_btnCmpMore, new Point(0, _btnCmpMore.Height));
            _btnAddRung.Click += (s, e) => AddRung();
            _btnAddBranch.Click += (s, e) => AddBranch();
            _btnDelBranch.Click += (s, e) => DeleteBranch();
            _btnDelete.Click += (s, e) => DeleteSelection();
            // Fires for user choices and for the selection changes FillBlockBar and ShowBlock
            // make; SelectBlock ignores those made during FillBlockBar.
            _cboBlock.SelectedIndexChanged += (s, e) => SelectBlock(_cboBlock.SelectedIndex);
            _btnAddBlock.Click += (s, e) => ShowAddBlockMenu();
            _btnDelBlock.Click += (s, e) => DeleteBlock();
            _btnCALL.Click += (s, e) => ShowCallMenu();
            _btnAddSec.Click += (s, e) => AddSection(false);
            _btnAddSclSec.Click += (s, e) => AddSection(true);
            _btnDelSec.Click += (s, e) => DeleteSection();
            _btnSecUp.Click += (s, e) => MoveSection(-1);
            _btnSecDown.Click += (s, e) => MoveSection(1);
            _btnSecLang.Click += (s, e) => SwitchSectionLang();
            _canvas.Paint += Canvas_Paint;
            _canvas.MouseDown += Canvas_MouseDown;
            _canvas.DoubleClick += Canvas_DoubleClick;
            // A host resize re-lays the canvas, which also moves the inline editor.
            _canvasHost.Resize += (s, e) => SizeCanvas();
            _sclInline.TextChanged += SclInline_TextChanged;
            _sclInline.KeyDown += SclInline_KeyDown;
            _sclGutter.Paint += SclGutter_Paint;
            // The compare menu is built once, for the life of the control.
            BuildCmpMenu();
        }

        /// <summary>
        /// Delete, Ctrl+Z, Ctrl+Y and Enter act on the canvas unless the SCL text has the focus
        /// (Enter also not on a button); F7 asks the host to compile.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Text focus means a text box is the active control or the SCL editor has focus.
            bool text = ActiveControl is TextBoxBase || _sclInline.Focused;
            // F7 is handled even in text, passing notify true and compact false.
            if (keyData == Keys.F7) { var h = OnCompile; if (h != null) h(true, false); return true; }
            if (!text)
                switch (keyData)
                {
                    // In the table view Delete removes the selected member instead.
                    case Keys.Delete: if (_editDb != null) DeleteDbMember(); else DeleteSelection(); return true;
                    case Keys.Control | Keys.Z: Undo(); return true;
                    case Keys.Control | Keys.Y: Redo(); return true;
                    // Enter on a button is left to the button, and in the table view Enter does
                    // nothing here.
                    case Keys.Enter: if (!(ActiveControl is Button) && _editDb == null) { EditSelected(); return true; } break;
                }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private static Bitmap Icon(string key, Func<Bitmap> make)
        {
            Bitmap b;
            // make runs once per key; later calls reuse the bitmap.
            if (!IconCache.TryGetValue(key, out b)) IconCache[key] = b = make();
            return b;
        }

        private void ToolBtn(Button b, Control parent, ref int pos, bool vertical, string key, Func<Bitmap> icon, string tip)
        {
            b.Size = new Size(26, 26);
            // Vertical bars stack buttons at x 2, horizontal ones place them at y 4; either way
            // pos moves 26 pixels.
            b.Location = vertical ? new Point(2, pos) : new Point(pos, 4);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = CHeadBgActive;
            b.BackColor = Color.Transparent;
            b.Image = Icon(key, icon);
            b.TabStop = false;
            b.Cursor = Cursors.Hand;
            _tips.SetToolTip(b, tip);
            parent.Controls.Add(b);
            pos += 26;
        }

        private void TextBtn(Button b, ref int pos, string text, int width, string tip)
        {
            b.Text = text;
            b.Font = FUi;
            b.Size = new Size(width, 26);
            // pos advances by the width plus a 4-pixel gap.
            b.Location = new Point(pos, 5);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = CHeadLine;
            b.FlatAppearance.MouseOverBackColor = CHeadBgActive;
            b.BackColor = Color.White;
            b.ForeColor = CHeadText;
            b.TabStop = false;
            b.Cursor = Cursors.Hand;
            _tips.SetToolTip(b, tip);
            _top.Controls.Add(b);
            pos += width + 4;
        }

        private static void Sep(Panel p, Control parent, ref int pos)
        {
            p.BackColor = CHeadLine;
            // A one-pixel line, with pos moving 10 pixels past it.
            p.Bounds = new Rectangle(pos + 4, 8, 1, 20);
            parent.Controls.Add(p);
            pos += 10;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) components.Dispose();
                // The menus are not in components, so they are disposed here.
                if (_cmpMenu != null) _cmpMenu.Dispose();
                if (_sclMenu != null) _sclMenu.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region 设计器代码

        /// <summary>
        /// Top bar: blocks, then contacts and outputs, then rung and branch commands. Left column:
        /// section commands. The canvas scrolls inside _canvasHost and holds the inline SCL editor;
        /// the status line is at the bottom.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            _tips = new ToolTip(components);
            _top = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.White };
            _sepTop1 = new Panel(); _sepTop2 = new Panel(); _sepBot1 = new Panel();
            _status = new Panel { Dock = DockStyle.Bottom, Height = 24, BackColor = CHeadBg };
            _work = new Panel { Dock = DockStyle.Fill };
            _editor = new Panel { Dock = DockStyle.Fill };
            _canvasHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = CBg };
            _canvas = new Panel { Location = new Point(0, 0), BackColor = CBg };
            _canvas.EnableDoubleBuffer(true);
            _sectionBar = new Panel { Dock = DockStyle.Left, Width = 34, BackColor = Color.White };
            _cmpMenu = new ContextMenuStrip();
            _sclMenu = new ContextMenuStrip();
            _btnNO = new Button(); _btnNC = new Button(); _btnNOT = new Button(); _btnRTrig = new Button(); _btnFTrig = new Button();
            _btnWIRE = new Button(); _btnCOIL = new Button(); _btnSET = new Button(); _btnRST = new Button();
            _btnTON = new Button(); _btnTOF = new Button(); _btnCTU = new Button(); _btnCTD = new Button(); _btnCmpMore = new Button();
            _btnAddRung = new Button(); _btnAddBranch = new Button(); _btnDelBranch = new Button(); _btnDelete = new Button();
            _cboBlock = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = FUi, Width = 130, Location = new Point(8, 7) };
            _btnAddBlock = new Button(); _btnDelBlock = new Button(); _btnCALL = new Button();
            _btnAddSec = new Button(); _btnAddSclSec = new Button(); _btnDelSec = new Button();
            _btnSecUp = new Button(); _btnSecDown = new Button(); _btnSecLang = new Button();
            _lblStatus = new Label { Dock = DockStyle.Left, Width = 240, Font = FUi, ForeColor = CSub, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), Text = "已停止" };
            _lblMsg = new Label { Dock = DockStyle.Fill, Font = FUi, ForeColor = CLabel, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
            _sclHost = new Panel { Visible = false, BackColor = Color.White };
            _sclGutter = new Panel { Dock = DockStyle.Left, Width = 40, BackColor = CHeadBg };
            _sclInline = new RichTextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = SclEditFont, WordWrap = false, ScrollBars = RichTextBoxScrollBars.None, AcceptsTab = true, DetectUrls = false };

            SuspendLayout();
            int x = 8;
            _top.Controls.Add(_cboBlock);
            x += _cboBlock.Width + 6;
            TextBtn(_btnAddBlock, ref x, "新建块", 60, "新建 OB/FB/FC 或数据块");
            TextBtn(_btnDelBlock, ref x, "删除块", 60, "删除当前块");
            TextBtn(_btnCALL, ref x, "调用", 48, "调用 FB/FC");
            Sep(_sepTop1, _top, ref x);
            ToolBtn(_btnNO, _top, ref x, false, "NO", LadderIcons.ContactNo, "常开触点");
            ToolBtn(_btnNC, _top, ref x, false, "NC", LadderIcons.ContactNc, "常闭触点");
            ToolBtn(_btnNOT, _top, ref x, false, "NOT", LadderIcons.ContactNot, "取反（NOT）");
            ToolBtn(_btnRTrig, _top, ref x, false, "P", LadderIcons.ContactRTrig, "上升沿触点（P）");
            ToolBtn(_btnFTrig, _top, ref x, false, "N", LadderIcons.ContactFTrig, "下降沿触点（N）");
            ToolBtn(_btnWIRE, _top, ref x, false, "WIRE", LadderIcons.Wire, "导线");
            ToolBtn(_btnCOIL, _top, ref x, false, "COIL", LadderIcons.Coil, "输出线圈");
            ToolBtn(_btnSET, _top, ref x, false, "SET", LadderIcons.CoilSet, "置位线圈（S）");
            ToolBtn(_btnRST, _top, ref x, false, "RST", LadderIcons.CoilRst, "复位线圈（R）");
            ToolBtn(_btnTON, _top, ref x, false, "TON", () => LadderIcons.Box("TON"), "接通延时定时器 TON");
            ToolBtn(_btnTOF, _top, ref x, false, "TOF", () => LadderIcons.Box("TOF"), "关断延时定时器 TOF");
            ToolBtn(_btnCTU, _top, ref x, false, "CTU", () => LadderIcons.Box("CTU"), "加计数器 CTU");
            ToolBtn(_btnCTD, _top, ref x, false, "CTD", () => LadderIcons.Box("CTD"), "减计数器 CTD");
            ToolBtn(_btnCmpMore, _top, ref x, false, "CMP", () => LadderIcons.Compare("="), "比较 / 转换…");
            Sep(_sepTop2, _top, ref x);
            ToolBtn(_btnAddRung, _top, ref x, false, "RUNG+", LadderIcons.AddRung, "添加梯级");
            ToolBtn(_btnAddBranch, _top, ref x, false, "BR+", LadderIcons.BranchOpen, "添加分支（Ctrl 多选几级则跨级并联）");
            ToolBtn(_btnDelBranch, _top, ref x, false, "BR-", LadderIcons.DelDownLink, "删除分支");
            ToolBtn(_btnDelete, _top, ref x, false, "DEL", LadderIcons.DeleteItem, "删除（Del）");
            int y = 6;
            ToolBtn(_btnAddSec, _sectionBar, ref y, true, "SEC+", LadderIcons.InsRowDown, "添加 LAD 程序段");
            ToolBtn(_btnAddSclSec, _sectionBar, ref y, true, "SCL+", () => LadderIcons.Box("SCL"), "添加 SCL 程序段");
            ToolBtn(_btnDelSec, _sectionBar, ref y, true, "SEC-", LadderIcons.DelRow, "删除程序段");
            ToolBtn(_btnSecUp, _sectionBar, ref y, true, "UP", LadderIcons.MoveUp, "上移程序段");
            ToolBtn(_btnSecDown, _sectionBar, ref y, true, "DOWN", LadderIcons.MoveDown, "下移程序段");
            ToolBtn(_btnSecLang, _sectionBar, ref y, true, "LANG", LadderIcons.BoxArrow, "切换 LAD / SCL");

            _sclHost.Controls.Add(_sclInline);
            _sclHost.Controls.Add(_sclGutter);
            _canvas.Controls.Add(_sclHost);
            _canvasHost.Controls.Add(_canvas);
            _editor.Controls.Add(_canvasHost);
            _work.Controls.Add(_editor);
            _work.Controls.Add(_sectionBar);
            _sepBot1.Dock = DockStyle.Bottom; _sepBot1.Height = 1; _sepBot1.BackColor = CHeadLine;
            _status.Controls.Add(_lblMsg);
            _status.Controls.Add(_lblStatus);
            Controls.Add(_work);
            Controls.Add(_sepBot1);
            Controls.Add(_status);
            Controls.Add(_top);
            BackColor = CBg;
            Size = new Size(900, 560);
            ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// A position in the view with its rectangle, -1 marking fields that do not apply. Cells
        /// sets the node, the span pair or the condition triple, never more than one group; Header,
        /// Scl and EmptySection mark non-rung cells, and Rect is filled by Cells only.
        /// </summary>
        private sealed class CellRef
        {
            public int R;
            public int B;
            public int Node;
            public int Span;
            public int SpanItem;
            public int CondOf;
            public int CondIdx;
            public int CondItem;
            public bool WholeRung;
            public int Section;
            public bool Header;
            public bool Scl;
            public bool EmptySection;
            public Rectangle Rect;
        }

        /// <summary>
        /// Geometry of one accepted span: Index into the rung's Spans, the x of its fork and join,
        /// and the y of its row.
        /// </summary>
        private sealed class SpanBox
        {
            public int Index;
            public int ForkX;
            public int JoinX;
            public int Cy;
        }

        /// <summary>
        /// Index is the node's position in Nodes(). For stages LayoutRung sets X, W and Row; for
        /// outputs X and W are set only at the end of LayoutView from OutCxFix, while CondStartX
        /// and CondW describe the condition contacts in front.
        /// </summary>
        private sealed class NodeBox
        {
            public int Index;
            public int X;
            public int W;
            public bool IsStage;
            public bool IsParallel;
            public int Row;
            public int CondW;
            public int CondStartX;
            public int OutCxFix;
            public int OutW;
        }

        /// <summary>
        /// Y and H are the rung's top and height, Cy its main wire. Section is the section index,
        /// Local the rung within it and Index its running number over all sections.
        /// </summary>
        private sealed class RungLayout
        {
            public int Y;
            public int H;
            public int Cy;
            public int N;
            public int DownOff;
            public int MainH;
            public int SpanRows;
            public int Section;
            public int Local;
            public int Index;
            public LsRung Rung;
            public readonly List<NodeBox> Boxes = new List<NodeBox>();
            public readonly List<SpanBox> Spans = new List<SpanBox>();
        }

        /// <summary>
        /// CodeY and CodeH describe the SCL code area or the empty-section placeholder; H runs from
        /// the header to the end of the last rung.
        /// </summary>
        private sealed class SectionLayout
        {
            public int Index;
            public int Y;
            public int H;
            public int HeaderY;
            public bool Folded;
            public int CodeY;
            public int CodeH;
            public LsSection Section;
            public readonly List<RungLayout> Rungs = new List<RungLayout>();
        }

        /// <summary>
        /// W and H are the canvas size; RailR is the x of the right rail shared by every rung.
        /// </summary>
        private sealed class LayoutInfo
        {
            public int W;
            public int H;
            public int RailR;
            public readonly List<RungLayout> Rungs = new List<RungLayout>();
            public readonly List<SectionLayout> Sections = new List<SectionLayout>();
        }

        /// <summary>
        /// One table line: the section row, a member, an array element or the add row. Member is
        /// null for the section and add rows, array elements share their array's Member, and Key is
        /// used in the fold and open sets.
        /// </summary>
        private sealed class DbRow
        {
            public int Level;
            public string Name;
            public string Type;
            public int Offset;
            public int Bit;
            public string Address;
            public bool IsSection;
            public bool IsGroup;
            public bool IsArray;
            public bool Expanded;
            public string Key;
            public int LineNo;
            public LsDbMember Member;
            public List<DbRow> Children;
            public int ArrLo;
            public int ArrHi;
            public int ElemSize;
            public string ElemType;
            public bool IsArrayElem;
        }
    }
}
