/*
 * Tests the update check and the package download against a local HttpListener that stands in for
 * the update server. The constructor points the static Updater.Url at that listener and starts a
 * background thread that answers every request. Each test sets the fields that Serve reads
 * (version text, chunked, stalled or cut-short replies) before it triggers a request. ClickLater
 * answers the modal prompts and dialogs those requests open, so a test can run without a user.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace zenrelin.S7Simulator.Tests
{
    /// <summary>The update check and download against an update server on a free 127.0.0.1 port.</summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Serves both the version file and the package from one prefix; Serve tells them apart by
        /// path.
        /// </summary>
        private readonly HttpListener _http = new HttpListener();
        private readonly string _url;
        /// <summary>
        /// A per-instance folder under the temp path, removed in Dispose, so tests never share
        /// downloaded files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "s7sim-update-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The package body; the constructor fills it from a fixed seed, so every run sends the
        /// same bytes and tests can compare the saved file byte for byte.
        /// </summary>
        private readonly byte[] _package = new byte[300000];
        private string _version;
        /// <summary>
        /// Read by the server thread on each request, so they must be set before the test starts
        /// its request.
        /// </summary>
        private bool _chunked, _stall, _short;

        public UpdateTests()
        {
            // Port 0 lets the OS pick a free loopback port; the probe is stopped right away so
            // HttpListener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            new Random(7).NextBytes(_package);
            _http.Prefixes.Add(_url);
            _http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            // Updater.Url is static, so each test instance redirects every Updater call to its own
            // listener.
            Updater.Url = _url;
        }

        public void Dispose()
        {
            // Clears the stall flag first so a serving loop that is still streaming stops; closing
            // the listener then makes GetContext throw, which ends the thread through the outer
            // catch.
            _stall = false;
            _http.Close();
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        private void Serve()
        {
            try
            {
                for (;;)
                {
                    HttpListenerContext c = _http.GetContext();
                    HttpListenerResponse r = c.Response;
                    // Only /version.txt gets the version followed by CRLF; any other path, such as
                    // "pkg", gets the whole package.
                    byte[] body = c.Request.Url.AbsolutePath == "/version.txt" ? Encoding.ASCII.GetBytes(_version + "\r\n") : _package;
                    try
                    {
                        // Chunked mode sends no Content-Length, so the client cannot know the size
                        // in advance.
                        if (_chunked) r.SendChunked = true; else r.ContentLength64 = body.Length;
                        // In short mode only half the body is written while the declared length
                        // stays full, and the abort leaves the client with a truncated download.
                        r.OutputStream.Write(body, 0, _short ? body.Length / 2 : body.Length);
                        if (_short) { r.Abort(); continue; }
                        // Stall mode keeps sending 1000 bytes every 50 ms until the flag clears,
                        // giving a download that never ends by itself.
                        while (_stall) { Thread.Sleep(50); r.OutputStream.Write(body, 0, 1000); }
                        r.Close();
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>Clicks the button with this text once an open form (Mono's message box or a dialog) shows it.</summary>
        private static void ClickLater(string text)
        {
            // A WinForms timer only ticks while a message loop runs, which the modal box or dialog
            // the test opens provides; it polls every 300 ms until the button exists.
            var t = new System.Windows.Forms.Timer { Interval = 300 };
            t.Tick += delegate
            {
                // Looks only at buttons that are direct children of each open form.
                Button b = Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<Button>())
                    .FirstOrDefault(x => x.Text == text);
                if (b == null) return;
                // The timer is disposed before the click so it cannot fire again and click a later
                // form.
                t.Dispose();
                b.PerformClick();
            };
            t.Start();
        }

        [Fact]
        public void OlderVersionOnServerMeansNoUpdate()
        {
            _version = "0.9";
            var result = UpdateChecker.Run(() => Updater.Check());
            Assert.True(result.IsSuccess, result.Error);
            // With an older version on the server, the reported latest version is the running one.
            Assert.Equal(Updater.CurrentVersion, result.Value.LatestVersion);
            Assert.NotNull(result.Value.Message);
        }

        [Fact]
        public void StoppedServerGivesAnError()
        {
            // Stopping the listener makes the check's request fail, and the result must carry a
            // non-empty error.
            _http.Stop();
            var result = UpdateChecker.Run(() => Updater.Check());
            Assert.False(result.IsSuccess);
            Assert.NotEmpty(result.Error);
        }

        [Fact]
        public void NewerVersionIsOfferedAndDownloaded()
        {
            _version = "99.0";
            // Answers the update prompt for version 99.0 with the button labelled Yes, which
            // starts the download into update/99.0 under the base directory.
            ClickLater("Yes");
            var result = UpdateChecker.Run(() => Updater.Check());
            string saved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update", "99.0");
            try
            {
                Assert.True(result.IsSuccess, result.Error);
                Assert.Equal("99.0", result.Value.LatestVersion);
                Assert.Contains(saved, result.Value.Message);
                // The finally removes the file, because it lands in the application folder, not in
                // _folder.
                Assert.Equal(_package, File.ReadAllBytes(saved));
            }
            finally { File.Delete(saved); }
        }

        [Fact]
        public void DownloadWithoutLengthIsSaved()
        {
            _chunked = true;
            using (var dlg = new UpdateProgressDialog(_url + "pkg", _folder, "2.0"))
            {
                dlg.ShowDialog();
                Assert.Null(dlg.ErrorMessage);
                // Without a length the dialog still saves the complete package, named after the
                // version.
                Assert.Equal(_package, File.ReadAllBytes(Path.Combine(_folder, "2.0")));
            }
        }

        [Fact]
        public void ADownloadCutShortIsAnErrorAndLeavesNoFile()
        {
            _short = true;
            using (var dlg = new UpdateProgressDialog(_url + "pkg", _folder, "2.0"))
            {
                dlg.ShowDialog();
                // A truncated body must leave an error, no saved path and no partial file.
                Assert.NotNull(dlg.ErrorMessage);
                Assert.Null(dlg.SavedPath);
                Assert.False(File.Exists(Path.Combine(_folder, "2.0")));
            }
        }

        [Fact]
        public void CancelStopsTheDownloadAndRemovesThePartialFile()
        {
            _chunked = _stall = true;
            using (var dlg = new UpdateProgressDialog(_url + "pkg", _folder, "2.0"))
            {
                // The stalled chunked stream never finishes, so the only way out of ShowDialog is
                // the click on the button with this text.
                ClickLater("取消下载");
                dlg.ShowDialog();
                Assert.True(dlg.Canceled);
                Assert.Null(dlg.SavedPath);
                Assert.False(File.Exists(Path.Combine(_folder, "2.0")));
            }
        }
    }
}
