/*
 * Runs a caller-supplied job on a background task while a fixed-size dialog shows a marquee bar, a
 * read-only log and an elapsed-time label. The job receives a logging callback that hands each
 * line to the UI thread, and it may call PickPlc to have the user choose a controller on that
 * thread. When the job returns or throws, the form marks itself finished, stops the timer, sets
 * DialogResult to OK or Abort, and closes itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    internal sealed class TiaExportProgressForm : Form
    {
        /// <summary>
        /// The job to run: it receives the log callback and returns true on success.
        /// </summary>
        private readonly Func<Action<string>, bool> _work;
        private readonly DateTime _start;
        private readonly string _caption;
        private Label _lblStep;
        private ProgressBar _bar;
        private TextBox _txtLog;
        private System.Windows.Forms.Timer _tick;
        /// <summary>
        /// Set only on the UI thread when the job ends; after that, late log lines are dropped so
        /// nothing appears below the final DONE or FAILED line.
        /// </summary>
        private bool _finished;

        public TiaExportProgressForm(string caption, Func<Action<string>, bool> work)
        {
            _caption = caption;
            _work = work;
            _start = DateTime.Now;
            this.InitializeComponent();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this._tick.Start();
            var progress = new Action<string>(delegate (string line)
            {
                // BeginInvoke needs a live window handle, so lines logged after the form is closed
                // or disposed are silently discarded.
                if (this.IsDisposed || !IsHandleCreated)
                {
                    return;
                }

                this.BeginInvoke(new Action(delegate
                {
                    if (_finished) return;
                    this.Append(line);
                }));
            });

            // The job runs on a pool thread, so the dialog stays responsive and keeps repainting
            // while it works.
            System.Threading.Tasks.Task.Factory.StartNew(delegate ()
            {
                bool ok = false;
                try
                {
                    ok = _work(progress);
                }
                catch (Exception ex)
                {
                    // A thrown exception becomes one log line and counts as failure, so the dialog
                    // still closes with Abort.
                    progress("EXCEPTION: " + ex.Message);
                    ok = false;
                }

                if (this.IsDisposed || !IsHandleCreated) return;
                this.BeginInvoke(new Action(delegate
                {
                    _finished = true;
                    this._tick.Stop();
                    this._bar.Value = ok ? 100 : 0;
                    this.Append(ok ? "DONE." : "FAILED. See messages above.");
                    Thread.Sleep(600);
                    this.DialogResult = ok ? DialogResult.OK : DialogResult.Abort;
                    this.Close();
                }));
            });
        }

        /// <summary>
        /// Called from the job's thread: Invoke blocks it until the choice is made on the UI
        /// thread. It returns null for an empty or null list or a cancelled dialog, and returns a
        /// single controller without asking.
        /// </summary>
        internal PlcUnit PickPlc(List<PlcUnit> plcs)
        {
            return (PlcUnit)this.Invoke(new Func<PlcUnit>(delegate
            {
                if (plcs == null || plcs.Count == 0) return null;
                if (plcs.Count == 1) return plcs[0];
                var frm = new PlcSelectionForm(plcs);
                if (frm.ShowDialog(this) != DialogResult.OK)
                {
                    return null;
                }

                return frm.SelectedPlc;
            }));
        }

        private void _tick_Tick(object sender, EventArgs e)
        {
            var span = DateTime.Now - _start;
            // The hour is shown only when needed: 75 s gives "Starting...  (01:15)", and 3725 s
            // gives "1:02:05".
            string elapsed = span.Hours > 0 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"mm\:ss");
            this._lblStep.Text = this._lblStep.Tag + "  (" + elapsed + ")";
        }

        private void Append(string line)
        {
            _txtLog.AppendText(line + Environment.NewLine);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._lblStep = new System.Windows.Forms.Label();
            this._bar = new System.Windows.Forms.ProgressBar();
            this._txtLog = new System.Windows.Forms.TextBox();
            this._tick = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // _lblStep
            // 
            this._lblStep.AutoSize = true;
            this._lblStep.Location = new System.Drawing.Point(14, 12);
            this._lblStep.Name = "_lblStep";
            this._lblStep.Size = new System.Drawing.Size(200, 17);
            this._lblStep.TabIndex = 0;
            this._lblStep.Text = "Connecting to TIA Portal...";
            this._lblStep.Tag = "Starting...";
            // 
            // _bar
            // 
            this._bar.Location = new System.Drawing.Point(14, 36);
            this._bar.Minimum = 0;
            this._bar.Maximum = 100;
            this._bar.Name = "_bar";
            this._bar.Size = new System.Drawing.Size(620, 22);
            this._bar.TabIndex = 1;
            this._bar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this._bar.MarqueeAnimationSpeed = 30;
            // 
            // _txtLog
            // 
            this._txtLog.Location = new System.Drawing.Point(14, 68);
            this._txtLog.Name = "_txtLog";
            this._txtLog.Size = new System.Drawing.Size(620, 210);
            this._txtLog.TabIndex = 2;
            this._txtLog.Multiline = true;
            this._txtLog.ReadOnly = true;
            this._txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            // 
            // _tick
            // 
            this._tick.Interval = 1000;
            this._tick.Tick += this._tick_Tick;
            // 
            // TiaExportProgressForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8f, 16f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(648, 292);
            this.Controls.Add(this._txtLog);
            this.Controls.Add(this._bar);
            this.Controls.Add(this._lblStep);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TiaExportProgressForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = this._caption;
            this.Tag = null;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Owns _tick, so disposing the form also disposes the timer.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
    }
}
