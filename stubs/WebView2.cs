// Off Windows only: a stand-in for the WebView2 SDK and its Edge runtime, which Linux lacks. Only the members
// the viewer calls, under the SDK's names. It runs no script: Navigate makes a real HTTP GET and reports it as
// a navigation, and the control shows the address and title, the JSON posted to the page, and a box where a
// person plays the page's script by typing the JSON it would post.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // The runtime makes its data folder when it starts.
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
        CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse,
        ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled,
    }

    public enum CoreWebView2ContextMenuItemKind { Command, Separator }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2ContextMenuItem
    {
        public string Name { get; set; }
        public CoreWebView2ContextMenuItemKind Kind { get; set; }
    }

    public sealed class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
        public int HttpStatusCode { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }
    }

    public sealed class CoreWebView2
    {
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        readonly List<string> history = new List<string>();
        int current = -1;
        // The id of the latest navigation asked for: a load that finds another id has been overtaken.
        ulong latest;
        bool closed;

        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool CanGoBack => current > 0;
        public bool CanGoForward => current < history.Count - 1;
        public bool ContainsFullScreenElement => false;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<object> SourceChanged;
        // Only a browser raises these; declared so the viewer can listen.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
#pragma warning restore CS0067

        // What the page's script would otherwise receive, for the control to show.
        internal event Action<string> Posted;

        public void Navigate(string uri) => Load(uri, -1);
        public void NavigateToString(string html)
            => Load("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)), -1);
        public void GoBack() { if (CanGoBack) Load(history[current - 1], current - 1); }
        public void GoForward() { if (CanGoForward) Load(history[current + 1], current + 1); }
        public void Reload() { if (current >= 0) Load(history[current], current); }
        public void PostWebMessageAsJson(string json) => Posted?.Invoke(json);
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");

        internal void Receive(string json)
            => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json });

        // After the control is gone its browser is too, so pending loads report nothing.
        internal void Close() => closed = true;

        // entry is the history index the load lands on, or -1 for a new entry after the current one.
        async void Load(string uri, int entry)
        {
            ulong id = ++latest;
            // The runtime raises NavigationStarting after Navigate has returned.
            await Task.Yield();
            if (id != latest || closed) return;
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;

            var done = new CoreWebView2NavigationCompletedEventArgs();
            string html = null;
            if (uri.StartsWith("data:"))
            {
                var body = uri.Substring(uri.IndexOf(',') + 1);
                html = uri.Contains(";base64,") ? Encoding.UTF8.GetString(Convert.FromBase64String(body)) : Uri.UnescapeDataString(body);
                done.IsSuccess = true;
            }
            else
            {
                try
                {
                    using (var response = await http.GetAsync(uri))
                    {
                        html = await response.Content.ReadAsStringAsync();
                        done.HttpStatusCode = (int)response.StatusCode;
                        // An error status still shows the server's page, but the navigation counts as failed.
                        done.IsSuccess = done.HttpStatusCode < 400;
                    }
                }
                catch (Exception ex) { done.WebErrorStatus = ErrorOf(ex); }
            }
            if (id != latest || closed) return;

            // A failed load still becomes the current entry, as an error page does, so Reload retries it.
            bool back = CanGoBack, forward = CanGoForward;
            if (entry < 0)
            {
                history.RemoveRange(current + 1, history.Count - current - 1);
                history.Add(uri);
                current = history.Count - 1;
            }
            else current = entry;
            var title = html is null ? null : Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // A page without a title is called by its address, as a browser does.
            var newTitle = title?.Success == true ? Regex.Replace(WebUtility.HtmlDecode(title.Groups[1].Value), @"\s+", " ").Trim() : uri;

            if (Source != uri) { Source = uri; SourceChanged?.Invoke(this, null); }
            if (back != CanGoBack || forward != CanGoForward) HistoryChanged?.Invoke(this, null);
            if (DocumentTitle != newTitle) { DocumentTitle = newTitle; DocumentTitleChanged?.Invoke(this, null); }
            NavigationCompleted?.Invoke(this, done);
        }

        // Mono's HttpClient fails with a SocketException or AuthenticationException inside an
        // HttpRequestException, and with TaskCanceledException when its Timeout passes.
        static CoreWebView2WebErrorStatus ErrorOf(Exception ex)
        {
            if (ex is TaskCanceledException) return CoreWebView2WebErrorStatus.Timeout;
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is AuthenticationException) return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                if (e is SocketException socket)
                    switch (socket.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused: return CoreWebView2WebErrorStatus.CannotConnect;
                        case SocketError.HostNotFound:
                        case SocketError.NoData:
                        case SocketError.TryAgain: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                    }
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        readonly Label heading = new Label { Dock = DockStyle.Top, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        readonly ListBox posted = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
        readonly TextBox box = new TextBox { Dock = DockStyle.Bottom };
        Color background = Color.White;

        public WebView2()
        {
            heading.Height = heading.Font.Height + 8;
            // Docking runs from the last child added to the first, so the list, added first, fills what is left.
            Controls.Add(posted);
            Controls.Add(box);
            Controls.Add(heading);
            DefaultBackgroundColor = background;
            // Enter sends what the page's script would post; the box's other keys still pass
            // through this control's ProcessCmdKey on their way, as they would from a page.
            box.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 is null || box.Text.Trim() == "") return;
                e.SuppressKeyPress = true;
                // A page's postMessage only ever delivers JSON, so text that isn't stays in the box.
                try { new JavaScriptSerializer().DeserializeObject(box.Text); }
                catch (ArgumentException) { return; }
                var json = box.Text;
                box.Clear();
                CoreWebView2.Receive(json);
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get => background;
            set
            {
                background = value;
                var text = value.GetBrightness() < 0.5f ? Color.White : Color.Black;
                foreach (var c in new Control[] { this, heading, posted, box })
                {
                    c.BackColor = value;
                    c.ForeColor = text;
                }
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.SourceChanged += (s, e) => ShowHeading();
                CoreWebView2.DocumentTitleChanged += (s, e) => ShowHeading();
                CoreWebView2.Posted += json =>
                {
                    posted.Items.Add(json);
                    posted.TopIndex = posted.Items.Count - 1;
                };
            }
            return Task.CompletedTask;
        }

        public void NavigateToString(string html) => CoreWebView2?.NavigateToString(html);

        // The title leads, as a long address (a data: page's) would push it out of sight.
        void ShowHeading() => heading.Text = CoreWebView2.DocumentTitle + "  ·  " + CoreWebView2.Source;

        // Focus given to the page lands where a person types for it.
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            box.Focus();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
