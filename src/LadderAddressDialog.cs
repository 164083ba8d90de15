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
        private bool _loading;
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

        /// <summary>
        /// Both results have private setters, so only the dialog assigns them and callers can only
        /// read them.
        /// </summary>
        public string SelectedName { get; private set; }
        public WatchItem NewVariable { get; private set; }

        /// <summary>
        /// Runs once, before the first dialog is created. Both hint colours are readonly, so every
        /// instance shares the same grey-blue normal tone and red error tone.
        /// </summary>
        static LadderAddressDialog() {
            HintNormal = Color.FromArgb(110, 120, 135);
            HintError = Color.FromArgb(200, 60, 60);
        }

        public void Init(List<WatchItem> items, string current) {
        }
    }
}
