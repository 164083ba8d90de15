/*
 * Downloads an update package from a URL into a folder, saving it under the version string as the
 * file name, while showing progress in this form. Dialog_Shown starts a UI timer and a background
 * thread. The thread streams the response in 16 KB chunks, writes progress into shared fields,
 * posts throttled BeginInvoke updates to ApplyProgress, and ends by calling Finish. Finish sets
 * SavedPath or ErrorMessage, sets DialogResult and closes the form. The cancel button, closing the
 * form early, or Dispose each set _cancel, which the read loop turns into an exception that
 * deletes the partial file.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    // 更新下载进度弹窗。后台线程负责下载并写入进度字段,按节流用 BeginInvoke 刷新界面;
    // UI 线程的定时器(_timer)负责推进已用时间、速度以及未知大小时的滚动条;
    // 能区分"知道总大小的百分比"和"服务器没告知大小时的滚动条"两种进度样式。
    sealed class UpdateProgressDialog : Form
    {
        /// <summary>
        /// _version is used directly as the file name inside _folder.
        /// </summary>
        readonly string _url, _folder, _version;
        readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Written on the UI thread and read by the download loop before every chunk, hence
        /// volatile.
        /// </summary>
        volatile bool _cancel;
        /// <summary>
        /// Set by Finish before it posts the close, so Timer_Tick stops and the closing handler
        /// does not treat that close as a cancel.
        /// </summary>
        bool _finished;
        DateTime _startedAt;
        /// <summary>
        /// Environment.TickCount value of the last BeginInvoke, used to throttle posts to roughly
        /// 150 ms apart.
        /// </summary>
        int _lastPostTick;
        int _percent;
        long _received;
        long _total;
        /// <summary>
        /// Marquee position from 0 to 100, stepped by 5 and wrapped by modulo 101.
        /// </summary>
        int _marquee;
        public string SavedPath {get;private set;}
        public string ErrorMessage {get;private set;}
        public bool Canceled {get{return _cancel;}}

        public UpdateProgressDialog(string url,string folder,string version)
        {
            _url=url;_folder=folder;_version=version;
            InitializeComponent();
            Shown+=Dialog_Shown;
            FormClosing+=Dialog_FormClosing;
            _timer=new System.Windows.Forms.Timer();
            _timer.Interval=120;
            _timer.Tick+=Timer_Tick;
        }

        void Dialog_Shown(object sender,EventArgs e)
        {
            _startedAt=DateTime.Now;
            _timer.Start();
            // Started from Shown so the window handle already exists when the thread calls
            // BeginInvoke.
            new Thread(DownloadThread){IsBackground=true}.Start();
        }

        // ---------- 后台下载线程 ----------
        void DownloadThread()
        {
            bool ok=false;string saved=null;string error=null;string path=null;
            try
            {
                if(!Directory.Exists(_folder))Directory.CreateDirectory(_folder);
                var req=(HttpWebRequest)WebRequest.Create(_url);
                req.UserAgent="S7Simulator-Updater";
                // Timeout bounds getting the response, while ReadWriteTimeout bounds each
                // individual Read.
                req.Timeout=12000;
                req.ReadWriteTimeout=30000;
                using(var resp=(HttpWebResponse)req.GetResponse())
                using(var src=resp.GetResponseStream())
                using(var dst=File.Create(path=Path.Combine(_folder,_version)))
                {
                    // ContentLength is -1 when the server sends no length, which selects the
                    // marquee style everywhere below.
                    long total=resp.ContentLength;
                    long got=0;
                    PostProgress(0,total);
                    byte[] buf=new byte[16384];
                    for(;;)
                    {
                        // Checked before each Read, so a cancel takes effect after at most one
                        // more chunk or one read timeout.
                        if(_cancel)throw new InvalidOperationException("用户取消下载");
                        int n=src.Read(buf,0,buf.Length);
                        if(n<=0)break;
                        dst.Write(buf,0,n);
                        got+=n;
                        PostProgress(got,total);
                    }
                    // An empty body counts as failure, so the catch below deletes the zero-length
                    // file.
                    if(got<=0)throw new IOException("下载内容为空。");
                    // 连接提前断开时 Read 也返回 0:已知总大小却没收满,算失败。
                    if(total>0&&got<total)throw new IOException("下载内容不完整。");
                }
                ok=true;saved=path;
            }
            catch(Exception ex){error=Program.Oneline(ex.Message);try{if(path!=null)File.Delete(path);}catch(Exception){/* 删不掉的残缺文件留给下次覆盖 */}}
            // Finish calls BeginInvoke, which can throw once the form is gone.
            try{Finish(ok,saved,error);}catch(Exception){/* 窗体可能已被关闭,忽略 */}
        }

        // 把下载进度投递给 UI 线程:写字段 + (按需)BeginInvoke,从不用同步 Invoke。
        void PostProgress(long got,long total)
        {
            _received=got;_total=total;
            // Scaled to 99 so only Finish shows 100; for example 5 MB of 10 MB gives 0.5*99 =
            // 49.5, truncated to 49.
            if(total>0)_percent=(int)(got/1048576.0/(total/1048576.0)*99);
            else _marquee=(_marquee+5)%101;
            // 节流约每 150ms 让 UI 线程投递一次,避免高速下载时反复建 delegate。
            int now=Environment.TickCount;
            // Posts only while the timer runs, which is between Shown and Finish, and only once
            // the handle exists.
            if(_timer.Enabled&&IsHandleCreated&&Math.Abs(now-_lastPostTick)>=150)
            {
                _lastPostTick=now;
                try{BeginInvoke(new Action<long,long>(ApplyProgress),got,total);}
                catch(Exception){}
            }
        }

        // UI 线程:按投递来的进度更新界面,进度条样式随总大小是否已知自动切换。
        void ApplyProgress(long got,long total)
        {
            if(IsDisposed)return;
            double mb=got/1048576.0;
            if(total>0)
            {
                _lblStat.Text=String.Format("已下载 {0} / {1}   {2}%",Fmt(got),Fmt(total),_percent);
                // Tag records the current style ("mq" at start), so the subtitle is rewritten only
                // when the style changes.
                if(_barTrack.Tag==null||_barTrack.Tag.ToString()!="det")
                {
                    _barTrack.Tag="det";
                    _lblSub.Text="下载新版本升级包（进度条会随大小自动更新）。";
                    _barTrack.Invalidate();
                }
                _barTrack.Invalidate();
            }
            else
            {
                _lblStat.Text=String.Format("已下载 {0:0.0} MB；服务器未告知总大小，完成时会提示。",mb);
                if(_barTrack.Tag==null||_barTrack.Tag.ToString()!="mq")
                {
                    _barTrack.Tag="mq";
                    _lblSub.Text="服务器未告知总大小；进度条滚动表示仍在下载，完成时会提示。";
                    _barTrack.Invalidate();
                }
                // 每次都重绘,否则滚动条只会停在第一帧。
                _barTrack.Invalidate();
            }
        }

        void Finish(bool ok,string saved,string error)
        {
            _finished=true;
            BeginInvoke(new MethodInvoker(delegate{
                if(IsDisposed)return;
                _timer.Stop();
                _percent=100;
                _barTrack.Invalidate();
                if(ok)
                {
                    _lblTitle.Text="下载完成，正在准备升级";
                    _lblStat.Text="进度：100%";
                    _lblSub.Text="两秒后将自动关闭软件并完成替换。";
                    // This Close reaches Dialog_FormClosing with _finished already true, so the
                    // result stays OK.
                    SavedPath=saved;DialogResult=DialogResult.OK;Close();
                }
                else
                {
                    ErrorMessage=error;DialogResult=DialogResult.Cancel;Close();
                }
            }));
        }

        void BtnCancel_Click(object sender,EventArgs e)
        {
            // Only sets the flag; the thread raises the cancel exception itself, and Finish then
            // closes the form with Cancel.
            _cancel=true;_lblTitle.Text="正在取消下载";_lblStat.Text="请稍候...";_btnCancel.Enabled=false;
        }

        // 下载仍在进行就关窗 = 用户主动取消(右上角 X),与"取消下载"按钮效果相同。
        void Dialog_FormClosing(object sender,FormClosingEventArgs e)
        {
            // Reached before Finish only when the user closes the window, which is then treated as
            // a cancel.
            if(!_finished)_cancel=true;
        }

        // 每 120ms 一次,在 UI 线程推进标题栏秒数、已用时间,以及(没有总大小时的)滚动条。
        void Timer_Tick(object sender,EventArgs e)
        {
            if(_finished||IsDisposed)return;
            int sec=(int)(DateTime.Now-_startedAt).TotalSeconds;
            _lblTitle.Text=String.Format("更新下载中... {0}秒",sec);
            if(_total<=0)_marquee=(_marquee+5)%101;
            // Average speed since start; 3 MB received at 2 s shows 1.5 MB/s, and Math.Max avoids
            // dividing by zero during the first second.
            if(_received>0)_lblSpeed.Text=String.Format("速度 {0}/s   已用 {1}秒",Fmt(_received/Math.Max(1,sec)),sec);
            else _lblSpeed.Text=String.Format("已用 {0}秒",sec);
            // marquee 推进必须每拍都重绘,否则底部文字在动、滚动条却永远停在第一帧。
            if(_total<=0)_barTrack.Invalidate();
        }

        string SpeedText()
        {
            return _received>0?Fmt((long)(_received/Math.Max(1,(DateTime.Now-_startedAt).TotalSeconds)))+"/s":"等待下载";
        }

        void BarTrack_Paint(object sender,PaintEventArgs e)
        {
            Graphics g=e.Graphics;
            g.SmoothingMode=SmoothingMode.AntiAlias;
            g.Clear(Color.FromArgb(248,251,250));
            using(GraphicsPath border=Ui.RoundRect(new Rectangle(0,0,_barTrack.Width-1,_barTrack.Height-1),12))using(Pen p=new Pen(Color.FromArgb(210,225,225),1))g.DrawPath(p,border);
            Rectangle fill;
            // Determinate fill: with a 570 px track and _percent 49, the width is (566*0.49) = 277
            // px, and never less than 8 px.
            if(_total>0)fill=new Rectangle(2,2,(int)Math.Max(8,(_barTrack.Width-4)*(_percent/100.0)),_barTrack.Height-4);
            else fill=new Rectangle(2+Math.Min(_barTrack.Width-120,_marquee*(_barTrack.Width-120)/100),2,115,_barTrack.Height-4);
            // Keeps the fill inside the track's 2 px inner border.
            fill.Width=Math.Min(_barTrack.Width-4,Math.Max(0,fill.Width));
            using(GraphicsPath path=Ui.RoundRect(fill,10))using(LinearGradientBrush brush=new LinearGradientBrush(fill,Color.FromArgb(18,165,156),Color.FromArgb(25,146,208),LinearGradientMode.Horizontal))g.FillPath(brush,path);
        }

        /// <summary>
        /// Picks the largest unit below the next threshold; for example 1536 gives "1.5 KB".
        /// </summary>
        static string Fmt(long bytes){if(bytes<=0)return "0 B";if(bytes<1024)return bytes+" B";if(bytes<1048576)return String.Format("{0:0.0} KB",bytes/1024.0);return String.Format("{0:0.0} MB",bytes/1048576.0);}

        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                _timer.Stop();
                // Setting _cancel makes a still-running download stop at its next chunk.
                _cancel=true;
                if(components!=null)components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.components=new System.ComponentModel.Container();
            this._lblTitle=new Label();this._lblSub=new Label();this._barTrack=new Panel();this._lblStat=new Label();this._lblSpeed=new Label();this._btnCancel=new Button();

            this.AutoScaleDimensions=new SizeF(96f,96f);this.AutoScaleMode=AutoScaleMode.Dpi;this.ClientSize=new Size(620,154);this.FormBorderStyle=FormBorderStyle.FixedDialog;this.MaximizeBox=false;this.MinimizeBox=false;this.StartPosition=FormStartPosition.CenterParent;this.Text="dordatia S7 模拟器 更新下载";this.Font=Ui.Normal;
            _lblTitle.Location=new Point(25,20);_lblTitle.Size=new Size(550,29);_lblTitle.Font=Ui.Bold;_lblTitle.Text="更新下载中...";
            _lblStat.Location=new Point(25,51);_lblStat.Size=new Size(520,20);_lblStat.Text="等待连接...";
            _barTrack.Location=new Point(25,72);_barTrack.Size=new Size(570,22);_barTrack.Tag="mq";
            _lblSub.Location=new Point(25,100);_lblSub.Size=new Size(570,18);_lblSub.ForeColor=Color.DarkSlateGray;_lblSub.Text="正在准备下载任务......";
            _lblSpeed.Location=new Point(25,120);_lblSpeed.Size=new Size(390,22);
            _btnCancel.Location=new Point(420,116);_btnCancel.Size=new Size(175,30);_btnCancel.Text="取消下载";
            _btnCancel.Click+=BtnCancel_Click;

            _barTrack.Paint+=BarTrack_Paint;

            this.Controls.Add(_lblTitle);this.Controls.Add(_lblStat);this.Controls.Add(_barTrack);this.Controls.Add(_lblSub);this.Controls.Add(_lblSpeed);this.Controls.Add(_btnCancel);
            this.FormClosed+=Dialog_FormClosed;
        }

        private void Dialog_FormClosed(object sender,FormClosedEventArgs e)
        {
        }

        private System.ComponentModel.IContainer components;
        private Label _lblTitle;
        private Label _lblSub;
        private Panel _barTrack;
        private Label _lblStat;
        private Label _lblSpeed;
        private Button _btnCancel;
        #endregion
    }
}
