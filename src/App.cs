using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ProdDashViewer
{
    // The start, and what both windows share.
    internal static class App
    {
        // Both folders under LandaZo\ProdDashViewer: settings roam, the log and the browser's data stay on this PC.
        public static readonly string SettingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LandaZo", "ProdDashViewer");
        public static readonly string LocalFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandaZo", "ProdDashViewer");

        public static string WebDataFolder => Path.Combine(LocalFolder, "WebView2");

        public static Icon Icon { get; } = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;

        public static string Version => typeof(App).Assembly.GetName().Version.ToString(3);

        [STAThread]
        private static void Main()
        {
            // One viewer per user: a second launch hands over to the first and ends.
            using (var single = new Mutex(true, "LandaZo.ProdDashViewer", out var first))
            {
                if (!first)
                {
                    // The running viewer is another process, which may only come to the front when
                    // this one, holding the foreground, lets it.
                    Native.AllowSetForegroundWindow(Native.ASFW_ANY);
                    Native.PostMessage(Native.HWND_BROADCAST, ViewerForm.ShowMessage, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ViewerForm());
            }
        }

        // A line for whoever looks into a problem later; a log that can't be written isn't worth failing over.
        public static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(LocalFolder);
                File.AppendAllText(Path.Combine(LocalFolder, "viewer.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch (Exception) { }
        }

        // Links and the download page open in whatever the system has for them.
        public static void OpenExternally(Uri url)
        {
            try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { Log($"couldn't open {url}: {ex.Message}"); }
        }

        // The pages embedded in the program, by file name.
        public static string ResourceText(string name)
        {
            using (var stream = typeof(App).Assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
