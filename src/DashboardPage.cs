using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ProdDashViewer
{
    // SKELETON
    internal sealed class DashboardPage : IDisposable
    {
        public enum Phase { Starting, Loading, Loaded, Unreachable }

        public DashboardPage(Connection connection, CoreWebView2Environment environment)
        {
            Connection = connection;
            View.Controls.Add(Web);
        }

        public Connection Connection { get; private set; }
        public Control View { get; } = new Panel();
        public WebView2 Web { get; } = new WebView2 { Dock = DockStyle.Fill };
        public Phase State { get; private set; }
        public ShellState Shell { get; private set; } = ShellState.None;
        public ShellColours ShellColours { get; private set; }
        public Func<Keys, bool> CommandKey { get; set; }
        public bool CanGoBack => Web.CoreWebView2?.CanGoBack == true;
        public bool CanGoForward => Web.CoreWebView2?.CanGoForward == true;

        public event Action Changed, ShellChanged, BrowserProcessExited, SettingsRequested;
        public event Action<bool> FullScreenRequested, FullScreenElementChanged;

        public Task StartAsync() => Task.CompletedTask;
        public void Update(Connection connection) => Connection = connection;
        public void GoBack() { }
        public void GoForward() { }
        public void Reload() { }
        public void Focus() { }
        public void CloseMenus() { }
        public void Activate(string key, double x, double y) { }
        public void SetFullScreen(bool on) { }
        public void ThemeChanged() { }
        public void Dispose() { View.Dispose(); }
    }
}
