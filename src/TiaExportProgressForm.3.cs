/*
 * Runs a caller-supplied job inside a fixed, modal-style dialog with no close box, showing the
 * job's log lines and a ticking elapsed-time label. The job is a delegate that receives a log
 * callback and returns success. Once the form is shown, RunWork starts a one-second timer and runs
 * the job on a pool thread. Log lines are marshalled back to the text box through Append. On
 * completion, DialogResult is set to OK or Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    // Modal dialog that runs a job, showing its log lines and the elapsed time.
    internal sealed class TiaExportProgressForm : Form
    {
        private readonly Func<Action<string>, bool> _work;
        /// <summary>
        /// Captured in the constructor, so the displayed time also counts any delay before the form
        /// is shown.
        /// </summary>
        private readonly DateTime _start;
        private readonly string _caption;
        private bool _finished;
        private System.ComponentModel.IContainer components;
        private Label _lblStep;
        private ProgressBar _bar;
        private TextBox _txtLog;
        private Timer _tick;

        public TiaExportProgressForm(string caption, Func<Action<string>, bool> work)
        {
            _caption = caption;
            _work = work;
            _start = DateTime.Now;
            InitializeComponent();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // BeginInvoke queues RunWork behind the current Shown handling instead of running it
            // inside OnShown.
            BeginInvoke(new Action(delegate { RunWork(); }));
        }

        private void _tick_Tick(object sender, EventArgs e)
        {
            TimeSpan elapsed = DateTime.Now - _start;
            // Minutes come from the truncated TotalMinutes, so they keep counting past 59: 125 s
            // shows 02:05, and 3725 s shows 62:05.
            _lblStep.Text = string.Format("已耗时 {0:D2}:{1:D2}..."
                , (int)elapsed.TotalMinutes, elapsed.Seconds);
        }

        private void Append(string line)
        {
            // Lines arriving after the form is disposed are dropped.
            if (IsDisposed) return;
            Action a = delegate
            {
                // The first line is set directly so the log does not start with an empty line.
                if (_txtLog.Text.Length == 0) _txtLog.Text = line;
                else _txtLog.AppendText(Environment.NewLine + line);
                _txtLog.SelectionStart = _txtLog.TextLength;
                _txtLog.ScrollToCaret();
            };
            // The job calls this from its pool thread, so the update is posted to the UI thread.
            if (InvokeRequired) BeginInvoke(a); else a();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._lblStep = new System.Windows.Forms.Label();
            this._bar = new System.Windows.Forms.ProgressBar();
            this._txtLog = new System.Windows.Forms.TextBox();
            this._tick = new System.Windows.Forms.Timer(this.components);

            this.Text = _caption;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ControlBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(560, 300);
            this.Font = Ui.Normal;
            this.BackColor = Ui.Surface;

            _lblStep.Text = "已耗时 00:00...";
            _lblStep.Font = Ui.Title;
            _lblStep.ForeColor = Ui.TextMain;
            _lblStep.SetBounds(16, 14, 528, 26);

            _bar.Minimum = 0;
            _bar.Maximum = 100;
            _bar.Value = 0;
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.SetBounds(16, 42, 528, 24);

            _txtLog.Multiline = true;
            _txtLog.ReadOnly = true;
            _txtLog.ScrollBars = ScrollBars.Vertical;
            _txtLog.WordWrap = false;
            _txtLog.BackColor = Color.White;
            _txtLog.Font = Ui.MonoSmall;
            _txtLog.SetBounds(16, 76, 528, 208);

            this.Controls.Add(_lblStep);
            this.Controls.Add(_bar);
            this.Controls.Add(_txtLog);
            this.AcceptButton = null;
            this.CancelButton = null;
        }

        private void RunWork()
        {
            _tick.Interval = 1000;
            _tick.Tick += _tick_Tick;
            _tick.Start();
            Action<string> tb = delegate(string line) { Append(line); };
            // The job runs on a pool thread, so the timer ticks and the log repaints; a job that
            // throws counts as failed.
            System.Threading.Tasks.Task.Factory.StartNew(delegate ()
            {
                bool ok;
                try { ok = _work(tb); } catch (Exception) { ok = false; }
                BeginInvoke(new Action(delegate
                {
                    _finished = ok;
                    _tick.Stop();
                    // Setting DialogResult closes a modal form. The result is OK only when the job
                    // returned true, and Cancel when it returned false or threw.
                    DialogResult = _finished ? DialogResult.OK : DialogResult.Cancel;
                }));
            });
        }
    }
}
