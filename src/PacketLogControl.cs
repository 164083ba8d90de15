using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// 报文日志界面
    /// </summary>
    internal sealed class PacketLogControl : UserControl
    {
        /// <summary>
        /// Queue&lt;T&gt; and List&lt;T&gt; are not thread-safe, so any access shared between
        /// threads must hold this lock.
        /// </summary>
        private readonly object _sync;
        private readonly Queue<S7PacketRecord> _pending;
        private readonly List<S7PacketRecord> _records;
        /// <summary>
        /// This is the Windows Forms timer, so its Tick runs on the UI thread and may touch the
        /// controls directly.
        /// </summary>
        private Timer _timer;
        private int _maxLines;
        /// <summary>
        /// Volatile, so a write on one thread is seen by other threads without taking _sync.
        /// </summary>
        private volatile bool _shuttingDown = false;

        private IContainer components;
        private Panel _bar;
        private Label _lblFilter;
        private ComboBox _cboFilter;
        private Label _lblSearch;
        private TextBox _txtSearch;
        private CheckBox _chkPause;
        private Button _btnClear;
        private Button _btnExport;
        private Label _lblKeep;
        private NumericUpDown _numMax;
        private Label _lblUnit;
        private DataGridView _grid;
        private DataGridViewTextBoxColumn _col0;
        private DataGridViewTextBoxColumn _col1;
        private DataGridViewTextBoxColumn _col2;
        private DataGridViewTextBoxColumn _col3;
        private DataGridViewTextBoxColumn _col4;
        private DataGridViewTextBoxColumn _col5;
        private DataGridViewTextBoxColumn _col6;
        private DataGridViewTextBoxColumn _col7;
        private DataGridViewTextBoxColumn _col8;

        public event Action<string> Status;
    }
}
