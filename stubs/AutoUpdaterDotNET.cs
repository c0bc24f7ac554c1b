// Replaces the AutoUpdater.NET library (AutoUpdaterDotNET.AutoUpdater), which NuGet does not
// serve here. A small stand-in written from this program's one caller (frmMain.lblVerUpdate_Click):
// reads the update XML (item/version, item/url), and when its version is newer than the running
// program's, downloads the file it names to the temp folder, starts it and asks the program to exit.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace AutoUpdaterDotNET
{
    public enum Mode
    {
        Normal,
        ForcedDownload
    }

    public delegate void ApplicationExitEventHandler();

    public static class AutoUpdater
    {
        public static bool ShowSkipButton = true;
        public static bool ShowRemindLaterButton = true;
        public static Mode UpdateMode = Mode.Normal;
        public static bool Mandatory = false;

        public static event ApplicationExitEventHandler ApplicationExitEvent;

        private static bool running;
        private static Version skippedVersion;

        public static void Start(string appCast)
        {
            if (running) return;
            running = true;
            // Awaits come back to the caller's (UI) thread, so the prompt and the exit happen there.
            StartAsync(appCast).ContinueWith(t => { running = false; });
        }

        private static async Task StartAsync(string appCast)
        {
            try
            {
                string xml;
                using (var client = new WebClient())
                {
                    xml = await client.DownloadStringTaskAsync(new Uri(appCast));
                }

                var doc = new XmlDocument();
                doc.LoadXml(xml);
                var versionText = doc.SelectSingleNode("item/version")?.InnerText?.Trim();
                var urlText = doc.SelectSingleNode("item/url")?.InnerText?.Trim();
                if (string.IsNullOrEmpty(versionText) || string.IsNullOrEmpty(urlText)) return;

                var latest = new Version(versionText);
                var installed = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
                if (latest <= installed) return;

                bool forced = Mandatory || UpdateMode == Mode.ForcedDownload;
                if (!forced && !AskToUpdate(latest, installed)) return;

                var downloadUri = new Uri(new Uri(appCast), urlText);
                var fileName = Path.GetFileName(downloadUri.LocalPath);
                if (string.IsNullOrEmpty(fileName)) fileName = "update.exe";
                var filePath = Path.Combine(Path.GetTempPath(), fileName);

                using (var client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(downloadUri, filePath);
                }

                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });

                var exit = ApplicationExitEvent;
                if (exit != null)
                    exit();
                else
                    Application.Exit();
            }
            catch (Exception ex)
            {
                // A failed check, download or start leaves the program running as it is.
                MessageBox.Show("The update could not be completed: " + ex.Message, "Update Failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Skip and remind-later decide which answers the prompt offers.
        private static bool AskToUpdate(Version latest, Version installed)
        {
            if (skippedVersion != null && skippedVersion == latest) return false;

            var text = "A new version " + latest + " is available (installed: " + installed + ").\n\nUpdate now?";
            if (ShowSkipButton && ShowRemindLaterButton)
                text += "\n\nNo: skip this version.  Cancel: remind me later.";
            else if (ShowSkipButton)
                text += "\n\nNo: skip this version.";
            else if (ShowRemindLaterButton)
                text += "\n\nNo: remind me later.";

            MessageBoxButtons buttons = ShowSkipButton && ShowRemindLaterButton ? MessageBoxButtons.YesNoCancel
                : ShowSkipButton || ShowRemindLaterButton ? MessageBoxButtons.YesNo
                : MessageBoxButtons.OKCancel;

            var answer = MessageBox.Show(text, "Update Available", buttons, MessageBoxIcon.Information);
            if (answer == DialogResult.Yes || answer == DialogResult.OK) return true;
            if (answer == DialogResult.No && ShowSkipButton) skippedVersion = latest;
            return false;
        }
    }
}
