/*
 * Windows Forms progress dialog that holds a work delegate, which takes a step-reporting callback
 * and returns success, along with a start time and a finished flag.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    internal sealed class TiaExportProgressForm : Form
    {
        private readonly Func<Action<string>, bool> _work;
        private readonly DateTime _start;
        private readonly string _caption;
        private bool _finished;
        private IContainer components;
        private Label _lblStep;
        private ProgressBar _bar;
        private TextBox _txtLog;
        private Timer _tick;
    }
}
