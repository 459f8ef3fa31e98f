// Replacement for the AutoUpdater.NET package (not served by the registry): Start reads an
// appcast <item><version/><url/><changelog/></item>, and when its version is newer than the given
// assembly's, asks whether to update; on Yes it downloads the url to a temp file, starts it and
// raises ApplicationExitEvent. "No" postpones the offer by RemindLaterAt days.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        private static DateTime _remindAfter = DateTime.MinValue;

        public delegate void ApplicationExitEventHandler();

        /// <summary>
        /// Raised after the downloaded update has been started; the handler ends the application.
        /// </summary>
        public static event ApplicationExitEventHandler ApplicationExitEvent;

        /// <summary>
        /// The title of the update message boxes.
        /// </summary>
        public static string AppTitle { get; set; }

        /// <summary>
        /// True to check and ask on the calling thread; false to check on a background thread.
        /// </summary>
        public static bool Synchronous { get; set; }

        public static RemindLaterFormat RemindLaterTimeSpan { get; set; } = RemindLaterFormat.Days;

        public static int RemindLaterAt { get; set; } = 2;

        /// <summary>
        /// Reads the appcast (a file:/// path or an http url) and offers its version when it is newer
        /// than that of myAssembly (the entry assembly when null).
        /// </summary>
        public static void Start(string appCast, Assembly myAssembly = null)
        {
            var assembly = myAssembly ?? Assembly.GetEntryAssembly();
            if (Synchronous)
            {
                Offer(ReadUpdate(appCast, assembly));
                return;
            }
            // As a background worker does, the answer is handled on the caller's synchronization
            // context when it has one (the UI thread), so the exit handler may touch windows.
            var context = SynchronizationContext.Current;
            var thread = new Thread(() =>
            {
                var update = ReadUpdate(appCast, assembly);
                if (update == null)
                {
                    return;
                }
                if (context != null)
                {
                    context.Post(_ => Offer(update), null);
                }
                else
                {
                    Offer(update);
                }
            })
            {
                IsBackground = true
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private static UpdateInfo ReadUpdate(string appCast, Assembly assembly)
        {
            try
            {
                if (DateTime.Now < _remindAfter)
                {
                    return null;
                }
                var document = new XmlDocument();
                if (appCast.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    // The caller writes the appcast as text whose declaration may name another
                    // encoding than the file's, so it is read as text.
                    document.LoadXml(File.ReadAllText(FilePath(appCast)));
                }
                else
                {
                    using (var client = new WebClient())
                    {
                        document.LoadXml(client.DownloadString(appCast));
                    }
                }
                var version = Version.Parse(document.SelectSingleNode("item/version")?.InnerText ?? "");
                var installed = assembly.GetName().Version;
                if (version <= installed)
                {
                    return null;
                }
                return new UpdateInfo
                {
                    Version = version,
                    InstalledVersion = installed,
                    Url = document.SelectSingleNode("item/url")?.InnerText,
                    Changelog = document.SelectSingleNode("item/changelog")?.InnerText
                };
            }
            catch (Exception ex)
            {
                Debug.WriteLine("AutoUpdater: " + ex.Message);
                return null;
            }
        }

        private static string FilePath(string fileUrl)
        {
            // The caller writes "file:///" + path unescaped; on Mono a Uri would take the first folder
            // of "file:////tmp/..." for a host, so the path is taken as written.
            var path = fileUrl.Substring("file:".Length).TrimStart('/');
            return Path.IsPathRooted(path) ? path : "/" + path;
        }

        private static void Offer(UpdateInfo update)
        {
            if (update == null)
            {
                return;
            }
            var text = $"A new version {update.Version} is available (installed: {update.InstalledVersion}).";
            if (!string.IsNullOrWhiteSpace(update.Changelog))
            {
                text += Environment.NewLine + Environment.NewLine + update.Changelog;
            }
            text += Environment.NewLine + Environment.NewLine + "Download and install it now?";
            if (MessageBox.Show(text, AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            {
                _remindAfter = DateTime.Now + TimeSpan.FromDays(RemindLaterAt);
                return;
            }
            try
            {
                var uri = new Uri(update.Url);
                var fileName = Path.GetFileName(uri.LocalPath);
                var path = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? "update.exe" : fileName);
                using (var client = new WebClient())
                {
                    client.DownloadFile(uri, path);
                }
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            ApplicationExitEvent?.Invoke();
        }

        private sealed class UpdateInfo
        {
            public Version Version { get; set; }
            public Version InstalledVersion { get; set; }
            public string Url { get; set; }
            public string Changelog { get; set; }
        }
    }
}
