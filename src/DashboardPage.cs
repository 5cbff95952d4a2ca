using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ProdDashViewer
{
    // One connection's dashboard: its page in a WebView2, and a StatusView in its place
    // while the page can't be shown.
    //
    // The page and the viewer talk through web messages, as the settings page does:
    //   page → viewer
    //     shell {controls: [{key, text}], alert: {colour, description} | null, menuOpen,
    //            colours: {background, text, dark} | null}
    //                         what the bar should offer for this page; each one replaces the last
    //     fullScreen {on}     the page asks the window to go in or out of full screen
    //     settings            the page asks for the viewer's settings
    //   viewer → page
    //     activate {key, x, y}  a control of the bar was clicked: open it at x, y (device-independent
    //                           pixels, from the page's top left)
    //     closeMenus          the window was clicked outside the page: close what's open
    //     fullScreen {on}     the window went in or out of full screen (sent again after each load)
    internal sealed class DashboardPage : IDisposable
    {
        public enum Phase { Starting, Loading, Loaded, Unreachable }

        // How long an unreachable page waits before it tries again by itself.
        private const int RetryInterval = 15000;

        private readonly CoreWebView2Environment environment;
        private readonly PageView web = new PageView { Dock = DockStyle.Fill };
        private readonly StatusView status = new StatusView { Dock = DockStyle.Fill, Visible = false };
        private readonly Timer retry = new Timer { Interval = RetryInterval };
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private string origin;
        // Counts the loads, so a probe that ends after a newer load began says nothing.
        private int loads;
        private bool fullScreen;
        private bool disposed;

        public DashboardPage(Connection connection, CoreWebView2Environment environment)
        {
            Connection = connection;
            this.environment = environment;
            View.Controls.Add(web);
            View.Controls.Add(status);
            status.ButtonClicked += Load;
            retry.Tick += (s, e) => Load();
            ThemeChanged();
        }

        public Connection Connection { get; private set; }
        public Control View { get; } = new Panel();
        public WebView2 Web => web;
        public Phase State { get; private set; }
        public ShellState Shell { get; private set; } = ShellState.None;
        // Null while the page hasn't given its own.
        public ShellColours ShellColours { get; private set; }

        public Func<Keys, bool> CommandKey
        {
            get => web.CommandKey;
            set => web.CommandKey = value;
        }

        public bool CanGoBack => web.CoreWebView2?.CanGoBack == true;
        public bool CanGoForward => web.CoreWebView2?.CanGoForward == true;

        public event Action Changed, ShellChanged, BrowserProcessExited, SettingsRequested;
        public event Action<bool> FullScreenRequested, FullScreenElementChanged;

        public async Task StartAsync()
        {
            try { await web.EnsureCoreWebView2Async(environment); }
            catch (Exception ex)
            {
                App.Log("a page's web view didn't start: " + ex.Message);
                ShowProblem("Can’t start the web view", ex.Message);
                return;
            }
            if (disposed) return;

            var core = web.CoreWebView2;
            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindowRequested;
            core.WebMessageReceived += OnMessage;
            core.DocumentTitleChanged += (s, e) => Changed?.Invoke();
            core.HistoryChanged += (s, e) => Changed?.Invoke();
            core.ContainsFullScreenElementChanged += (s, e) => FullScreenElementChanged?.Invoke(core.ContainsFullScreenElement);
            // Only the browser process takes every page with it; a page's own renderer comes back on a reload.
            core.ProcessFailed += (s, e) =>
            {
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) BrowserProcessExited?.Invoke();
            };
            Load();
        }

        // Loads the connection's address from the start.
        private void Load()
        {
            retry.Stop();
            var core = web.CoreWebView2;
            if (core is null || disposed) return;

            var url = Connection.Url;
            if (url is null)
            {
                ShowProblem("That isn’t an address", $"“{Connection.Address}” can’t be read as a web address. Change it in Settings.");
                return;
            }
            loads++;
            origin = Addresses.Origin(url);
            SetState(Phase.Loading);
            core.Navigate(url.AbsoluteUri);
        }

        public void Update(Connection connection)
        {
            var moved = connection.Address != Connection.Address;
            Connection = connection;
            if (moved) Load();
            else Changed?.Invoke();
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // The dashboard stays in its own origin; a link anywhere else opens outside.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var to) && Addresses.Origin(to) != origin)
            {
                e.Cancel = true;
                OpenOutside(to);
                return;
            }
            // The page that's leaving takes its controls with it; the next one says what it wants.
            if (Shell == ShellState.None && ShellColours is null) return;
            Shell = ShellState.None;
            ShellColours = null;
            ShellChanged?.Invoke();
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // The viewer has no second window: the page's own origin opens in place, anything else outside.
            e.Handled = true;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var to)) return;
            if (Addresses.Origin(to) == origin) web.CoreWebView2.Navigate(to.AbsoluteUri);
            else OpenOutside(to);
        }

        private static void OpenOutside(Uri url)
        {
            if (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps) App.OpenExternally(url);
        }

        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // A page back by another way than a retry, such as Back after a failed link, keeps its place.
                retry.Stop();
                status.Visible = false;
                web.Visible = true;
                SetState(Phase.Loaded);
                // A page loaded anew doesn't know the window is in full screen.
                if (fullScreen) Post(new { type = "fullScreen", on = true });
                return;
            }
            // Cancelled: another navigation took over, or one to another origin was stopped.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;

            var url = Connection.Url;
            var load = loads;
            var detail = NetworkProblem.Describe(e.WebErrorStatus, url);
            ShowProblem($"Can’t open {Connection.DisplayName}", detail);
            retry.Start();

            // An unknown failure says nothing a person can act on: ask what answers there instead.
            if (e.WebErrorStatus != CoreWebView2WebErrorStatus.Unknown || url is null) return;
            var (answer, reason) = await Probe.AskAsync(url);
            if (disposed || load != loads || State != Phase.Unreachable) return;
            var place = Addresses.Place(url);
            detail = answer == Probe.Answer.ProdDash
                ? $"ProdDash answers at {place}, but its page didn’t open" + (e.HttpStatusCode > 0 ? $" (HTTP {e.HttpStatusCode})." : ".")
                : answer == Probe.Answer.SomethingElse
                    ? $"Something answers at {place}, but it isn’t ProdDash. ProdDash may use another port."
                    : reason ?? detail;
            status.ShowFailure($"Can’t open {Connection.DisplayName}", detail);
        }

        private void ShowProblem(string title, string detail)
        {
            status.ShowFailure(title, detail);
            status.Visible = true;
            status.BringToFront();
            web.Visible = false;
            SetState(Phase.Unreachable);
        }

        private void SetState(Phase state)
        {
            State = state;
            Changed?.Invoke();
        }

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Anything but a JSON object is ignored, as the settings page's messages are.
            if (!(json.DeserializeObject(e.WebMessageAsJson) is Dictionary<string, object> data)) return;
            switch (Field(data, "type") as string)
            {
                case "shell":
                    Shell = ReadShell(data);
                    ShellColours = ReadColours(Field(data, "colours") as Dictionary<string, object>);
                    ShellChanged?.Invoke();
                    break;
                case "fullScreen":
                    FullScreenRequested?.Invoke(Field(data, "on") is bool on && on);
                    break;
                case "settings":
                    SettingsRequested?.Invoke();
                    break;
            }
        }

        private static ShellState ReadShell(Dictionary<string, object> data)
        {
            var controls = (Field(data, "controls") as object[] ?? new object[0])
                .OfType<Dictionary<string, object>>()
                .Where(c => Field(c, "key") is string)
                .Select(c => new ShellControl { Key = (string)c["key"], Text = Field(c, "text") as string ?? (string)c["key"] })
                .ToList();
            var alert = Field(data, "alert") as Dictionary<string, object>;
            return new ShellState
            {
                Controls = controls,
                Alert = alert is null ? null : new ShellAlert
                {
                    A = ReadColour(Field(alert, "colour")) ?? Theme.Caution,
                    Description = Field(alert, "description") as string ?? ""
                },
                AnyMenuOpen = Field(data, "menuOpen") is bool open && open
            };
        }

        private static ShellColours ReadColours(Dictionary<string, object> colours)
        {
            var background = ReadColour(Field(colours, "background"));
            if (background is null) return null;
            var dark = Field(colours, "dark") is true;
            return new ShellColours
            {
                Background = background.Value,
                Text = ReadColour(Field(colours, "text")) ?? (dark ? Color.White : Color.Black),
                Dark = dark
            };
        }

        // Only "#rrggbb": what a page sends is its own business, and a colour it gets wrong is left out.
        private static Color? ReadColour(object value) =>
            value is string text && Regex.IsMatch(text, "^#[0-9a-fA-F]{6}$") ? ColorTranslator.FromHtml(text) : (Color?)null;

        private static object Field(Dictionary<string, object> map, string key) =>
            map != null && map.TryGetValue(key, out var value) ? value : null;

        private void Post(object message) => web.CoreWebView2?.PostWebMessageAsJson(json.Serialize(message));

        public void GoBack() { if (CanGoBack) web.CoreWebView2.GoBack(); }
        public void GoForward() { if (CanGoForward) web.CoreWebView2.GoForward(); }

        // A page that couldn't be shown is tried again from its address; a shown one reloads where it is.
        public void Reload()
        {
            if (State == Phase.Unreachable) Load();
            else web.CoreWebView2?.Reload();
        }

        public void Focus()
        {
            if (web.Visible) web.Focus();
            else status.Focus();
        }

        public void CloseMenus() => Post(new { type = "closeMenus" });

        public void Activate(string key, double x, double y) => Post(new { type = "activate", key, x, y });

        public void SetFullScreen(bool on)
        {
            fullScreen = on;
            Post(new { type = "fullScreen", on });
        }

        public void ThemeChanged()
        {
            View.BackColor = Theme.Background;
            web.DefaultBackgroundColor = Theme.Background;
        }

        public void Dispose()
        {
            disposed = true;
            retry.Dispose();
            View.Dispose();
        }

        // Keys pressed inside the page reach the window's commands first, and one they take goes no further.
        private sealed class PageView : WebView2
        {
            public Func<Keys, bool> CommandKey;

            protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
                CommandKey?.Invoke(keyData) == true || base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
