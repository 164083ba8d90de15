using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    internal sealed class LadderEditorControl : UserControl
    {
        /// <summary>
        /// These two are static, so every instance of the control shares one Graphics and its
        /// backing bitmap. Replacing or disposing them from one instance affects all the others.
        /// </summary>
        private static Graphics _annoG;
        private static Bitmap _annoBmp;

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
        /// All these fonts are static readonly and shared by every instance, so they live for the
        /// whole process. Disposing one in an instance's Dispose would break drawing in the others.
        /// Sizes are in points, so the pixel size follows the DPI of the Graphics that draws them.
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

        /// <summary>
        /// The shared StringFormat objects are used by every instance. Changing a property on one
        /// at draw time changes it for all later drawing.
        /// </summary>
        private static readonly StringFormat Center = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        /// <summary>
        /// NoWrap with EllipsisCharacter keeps a long address on one line and cuts it with an
        /// ellipsis instead of wrapping it into the next row.
        /// </summary>
        private static readonly StringFormat AddrFmt = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap,
            Trimming = StringTrimming.EllipsisCharacter
        };
        /// <summary>
        /// The text is vertically centred and pushed to the near (left) or far (right) edge of its
        /// box.
        /// </summary>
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

        private LsProject _project;
        private List<WatchItem> _watchItems;
        private List<LogicVar> _external;
        private PlcRuntime _runtime;
        private Dictionary<string, double> _probes;
        private bool _monitoring;
        private ContextMenuStrip _cmpMenu;
        private Panel _sclHost;
        private Panel _sclGutter;
        private RichTextBox _sclInline;
        private ContextMenuStrip _sclMenu;
        private LsSection _sclInlineSec;
        private int _sclInlineLines;
        private bool _sizingCanvas;
        private readonly HashSet<LsSection> _folded = new HashSet<LsSection>();

        private static readonly Font SclEditFont = new Font("", 10f);
        /// <summary>
        /// The row height is the font's line spacing rounded up plus one pixel, but never less than
        /// 15. For example, a spacing of 15.3 gives 17, while 12.4 would give 14 and is raised to
        /// 15.
        /// </summary>
        private static readonly int SclLineH = Math.Max(15, (int)Math.Ceiling(SclEditFont.GetHeight()) + 1);

        private bool _running;
        private long _scanCount;
        private string _message;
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
        private readonly List<CellRef> _multiSel = new List<CellRef>();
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
        /// The cache is static and shared across instances, so cached bitmaps stay alive for the
        /// process. Keys are compared ordinally, which means names differing only in case get
        /// separate entries.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> IconCache = new Dictionary<string, Bitmap>(StringComparer.Ordinal);

        private LsBlock _editBlock;
        private bool _blockLoading;
        private LsDataBlock _editDb;
        private int _dbSelRow;
        /// <summary>
        /// Both sets use the default string comparer, which is ordinal and case-sensitive. Keys
        /// that differ only in case are tracked as separate rows.
        /// </summary>
        private readonly HashSet<string> _dbFold = new HashSet<string>();
        private readonly HashSet<string> _dbOpen = new HashSet<string>();
        private List<DbRow> _dbRowCache;
        private int _activeSection;

        public event Action BlockListChanged;

        private string _convSrc;
        private string _convDst;

        /// <summary>
        /// These are fixed column widths for the data-block table, from left to right. The six
        /// values add up to 708.
        /// </summary>
        private static readonly int[] DbColW = new int[] { 36, 244, 164, 64, 114, 86 };
        /// <summary>
        /// Cell text is anchored to the top of its cell, kept on one line, and trimmed with an
        /// ellipsis when it overflows the column width.
        /// </summary>
        private static readonly StringFormat DbCellFmt = new StringFormat
        {
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
            LineAlignment = StringAlignment.Near
        };
        /// <summary>
        /// This matches DbCellFmt except for far alignment, so numeric values line up on their
        /// right edge.
        /// </summary>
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
        private Button _btnAddStage;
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
        private Panel panel1;

        /// <summary>
        /// Each entry in _multiSel is one of these. Its coordinate fields parallel the
        /// single-selection fields _selR through _selWholeRung, and it also carries the section,
        /// flags and the drawn rectangle.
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

        private sealed class SpanBox
        {
            public int Index;
            public int ForkX;
            public int JoinX;
            public int Cy;
        }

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

        private sealed class LayoutInfo
        {
            public int W;
            public int H;
            public int RailR;
            public readonly List<RungLayout> Rungs = new List<RungLayout>();
            public readonly List<SectionLayout> Sections = new List<SectionLayout>();
        }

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
