/*
 * Asks the update server for the latest version and compares it with the running assembly's.
 * The server is the folder at the app setting UpdateUrl (S7Simulator.exe.config, ending in "/"):
 * UpdateUrl + "version.txt" holds the latest version on one line, and UpdateUrl + that version is
 * its package. A newer version is offered and downloaded with UpdateProgressDialog into the
 * "update" folder beside the program; a failed download comes back as an exception.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    internal static class Updater
    {
        public const string DialogTitle = "检查更新";
        internal static string Url = ConfigurationManager.AppSettings["UpdateUrl"];

        public static string CurrentVersion
        {
            get { return typeof(Updater).Assembly.GetName().Version.ToString(); }
        }

        public static UpdateChecker.UpdateCheckResult Check()
        {
            string latest;
            using (var web = new WebClient()) latest = web.DownloadString(Url + "version.txt").Trim();
            if (new Version(latest) <= new Version(CurrentVersion))
                return new UpdateChecker.UpdateCheckResult(CurrentVersion, "当前已是最新版本。");
            if (MessageBox.Show(String.Format("发现新版本 {0}（当前版本 {1}），是否立即下载？", latest, CurrentVersion), DialogTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return new UpdateChecker.UpdateCheckResult(latest, null);
            using (var dlg = new UpdateProgressDialog(Url + latest, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update"), latest))
            {
                dlg.ShowDialog();
                if (dlg.SavedPath != null) return new UpdateChecker.UpdateCheckResult(latest, "新版本已下载到：" + dlg.SavedPath);
                if (dlg.Canceled) return new UpdateChecker.UpdateCheckResult(latest, null);
                throw new WebException(dlg.ErrorMessage);
            }
        }
    }
}
