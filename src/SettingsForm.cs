/*
 * Hosts a local settings page in WebView2 and links it to the shared ViewerSettings through JSON
 * web messages. The page loads from a resource string once the browser is ready. It posts typed
 * messages such as save, remove, move, probe and general, which OnMessage applies to the settings.
 * Whenever the settings or the theme change, PushState sends a full "state" snapshot back, but
 * only after the page has sent "ready". The constructor subscribes to shared and static events,
 * and Dispose removes those subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;
using Web = System.Web.Script.Serialization.JavaScriptSerializer;

namespace ProdDashViewer
{
    /// <summary>
    /// The settings window: a local page over the shared settings, with the shell's own title bar, centred
    /// on its owner and kept in the current theme.
    /// </summary>
    sealed class SettingsForm : Form
    {
        /// <summary>
        /// The browser environment passed in by the caller, used once when OnLoad creates the
        /// CoreWebView2.
        /// </summary>
        readonly CoreWebView2Environment environment;
        readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        readonly ViewerSettings settings = ViewerSettings.Shared;
        /// <summary>
        /// One serializer handles both directions, and a JSON object arriving from the page
        /// deserializes to a Dictionary&lt;string, object&gt;.
        /// </summary>
        readonly JavaScriptSerializer json = new Web();

        // The page answers once its own scripts are listening, which may be after CoreWebView2 exists.
        bool ready;
        /// <summary>
        /// Set when RequestAdd comes in before the page is listening, and consumed once by the
        /// "ready" message.
        /// </summary>
        bool addPending;

        public SettingsForm(CoreWebView2Environment environment)
        {
            this.environment = environment;
            Text = "Settings - ProdDash Viewer";
            Icon = App.Icon;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.Background;
            web.DefaultBackgroundColor = Theme.Background;
            Controls.Add(web);

            // These events belong to the shared settings object and the static Theme, which can
            // outlive this form, so Dispose must unsubscribe them.
            settings.ConnectionsChanged += PushState;
            settings.GeneralChanged += PushState;
            Theme.Changed += ThemeChanged;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.ApplyTo(this);
            // Sizes are set once the handle exists, so Theme.Scale reads the window's DeviceDpi.
            // At 144 DPI, for example, 720 becomes 720 * 144 / 96 = 1080 pixels.
            MinimumSize = new Size(Theme.Scale(this, 520), Theme.Scale(this, 480));
            Size = new Size(Theme.Scale(this, 720), Theme.Scale(this, 800));
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The form is positioned before the await, so where it appears doesn't depend on how
            // long browser start-up takes.
            CenterOnOwner();
            // If start-up fails, the handlers below are never attached and the page is never
            // loaded.
            try { await web.EnsureCoreWebView2Async(environment); }
            catch (Exception) { return; }

            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;

            core.WebMessageReceived += OnMessage;
            core.NavigationStarting += OpenLinksOutside;
            core.ContextMenuRequested += (s, a) => EditingMenuOnly(a.MenuItems);
            core.NavigationCompleted += (s, a) => web.Focus();
            // The page is navigated only after OnMessage is attached, so its "ready" message can't
            // arrive unheard.
            web.NavigateToString(App.ResourceText("settings.html"));
        }

        void CenterOnOwner()
        {
            // The form centres on the owner's bounds, or on the working area when there is no
            // owner, and is then clamped inside that screen. For example, an owner at (100,100)
            // sized 400x300 and a 720x800 form gives x = 100 + (400 - 720) / 2 = -60, which is
            // clamped to screen.Left.
            var screen = Screen.FromControl(Owner ?? (Control)this).WorkingArea;
            var anchor = Owner?.Bounds ?? screen;
            int x = anchor.Left + (anchor.Width - Width) / 2;
            int y = anchor.Top + (anchor.Height - Height) / 2;
            Location = new Point(Math.Max(screen.Left, Math.Min(x, screen.Right - Width)),
                                 Math.Max(screen.Top, Math.Min(y, screen.Bottom - Height)));
        }

        internal static void OpenLinksOutside(object sender, CoreWebView2NavigationStartingEventArgs a)
        {
            // data: and about: URIs are the page's own content. Every other navigation is
            // cancelled, and only http or https addresses are handed to the external opener, so
            // other schemes are dropped.
            if (a.Uri.StartsWith("data:") || a.Uri.StartsWith("about:")) return;
            a.Cancel = true;
            if (Uri.TryCreate(a.Uri, UriKind.Absolute, out var uri) &&
                (uri.Scheme == "http" || uri.Scheme == "https"))
                App.OpenExternally(uri);
        }

        /// <summary>
        /// The only menu a settings page earns is the editing one under the caret.
        /// </summary>
        internal static void EditingMenuOnly(IList<CoreWebView2ContextMenuItem> items)
        {
            var keep = new HashSet<string> { "undo", "redo", "cut", "copy", "paste", "pasteAndMatchStyle",
                                             "selectAll", "emoji" };
            // Both passes walk backwards, so RemoveAt never shifts an index that is still to be
            // visited. This first pass drops every non-separator item that isn't in the keep list.
            for (int i = items.Count - 1; i >= 0; i--)
                if (items[i].Kind != CoreWebView2ContextMenuItemKind.Separator && !keep.Contains(items[i].Name))
                    items.RemoveAt(i);
            // This pass removes separators that are first, last, or right after another separator.
            // For example, [sep, copy, sep, sep] becomes [copy].
            for (int i = items.Count - 1; i >= 0; i--)
                if (items[i].Kind == CoreWebView2ContextMenuItemKind.Separator &&
                    (i == 0 || i == items.Count - 1 || items[i - 1].Kind == CoreWebView2ContextMenuItemKind.Separator))
                    items.RemoveAt(i);
        }

        /// <summary>
        /// Opens straight into the add form.
        /// </summary>
        public void RequestAdd()
        {
            // Before the page is ready, a Post would be dropped, so the request is remembered and
            // replayed on "ready".
            if (ready) Post(new { type = "add" });
            else addPending = true;
            Activate();
            web.Focus();
        }

        async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages that aren't JSON objects come out null and are ignored.
            var data = json.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
            if (data == null) return;

            switch (Str(data, "type"))
            {
                case "ready":
                    ready = true;
                    PushState();
                    // Because the state is pushed before the pending add, the add form opens over
                    // current data.
                    if (addPending) { addPending = false; Post(new { type = "add" }); }
                    break;

                case "save":
                    // A missing or non-object "connection" becomes null, which Save ignores.
                    Save(data.TryGetValue("connection", out var c) ? c as Dictionary<string, object> : null);
                    break;

                case "remove":
                    settings.Remove(Str(data, "id"));
                    break;

                case "move":
                    settings.Move(Str(data, "id"), Num(data, "delta"));
                    break;

                case "probe":
                    // OnMessage is async void, so later messages are handled while a probe is
                    // running. The page's request number is echoed in every reply so the page can
                    // match answers to questions.
                    await ProbeAsync(Str(data, "address"), Num(data, "request"));
                    break;

                case "general":
                    // Only a real JSON true turns a setting on. A missing value, or one of another
                    // type, counts as false.
                    bool value = data.TryGetValue("value", out var v) && v is bool b && b;
                    try
                    {
                        if (Str(data, "key") == "startWithWindows") settings.StartWithWindows = value;
                        else if (Str(data, "key") == "keepDisplayAwake") settings.KeepDisplayAwake = value;
                    }
                    catch (Exception ex)
                    {
                        App.Log($"couldn't change {Str(data, "key")}: {ex.Message}");
                        // After a failed change, the current state is pushed again so the page's
                        // toggle returns to the actual setting.
                        PushState();
                    }
                    break;

                case "startupApps":
                    App.OpenExternally(new Uri("ms-settings:startupapps"));
                    break;

                case "close":
                    // The close is deferred until this handler has returned.
                    BeginInvoke(new Action(Close));
                    break;
            }
        }

        void Save(Dictionary<string, object> connection)
        {
            if (connection == null) return;
            // Normalize yields null for text it can't turn into an address, and that case is
            // reported to the page without saving anything.
            var verified = Addresses.Normalize(Str(connection, "address"));
            if (verified == null)
            {
                Post(new { type = "saveFailed", message = "That isn’t an address." });
                return;
            }
            string id = Str(connection, "id");
            // An empty id marks a new connection. A fresh GUID is given to it, and that id is sent
            // back in "saved".
            if (string.IsNullOrEmpty(id)) id = Guid.NewGuid().ToString();
            settings.AddOrUpdate(new Connection
            {
                Id = id,
                Name = (Str(connection, "name") ?? "").Trim(),
                Address = verified.AbsoluteUri
            });
            Post(new { type = "saved", id });
        }

        /// <summary>
        /// Checks an address the page asks about and reports to it what answers there.
        /// </summary>
        async Task ProbeAsync(string text, int request)
        {
            var address = Addresses.Normalize(text);
            if (address == null)
            {
                Post(new { type = "probe", request,
                           result = string.IsNullOrWhiteSpace(text) ? "empty" : "invalid" });
                return;
            }
            string display = Addresses.Display(address);
            // A "checking" reply goes out before the network wait, so the page can show progress
            // for this request.
            Post(new { type = "probe", request, result = "checking", address = display });

            var (answer, detail) = await Probe.AskAsync(address);

            // The form may have been closed while the probe was running.
            if (IsDisposed) return;
            Post(new { type = "probe", request,
                       result = answer switch { Probe.Answer.ProdDash => "prodDash",
                                                Probe.Answer.SomethingElse => "other",
                                                _ => "none" },
                       address = display, detail });
        }

        void PushState()
        {
            // Before "ready" the page isn't listening, and after disposal there is no browser left
            // to post to.
            if (!ready || IsDisposed) return;
            Post(new
            {
                type = "state",
                connections = settings.Connections.Select(c => new
                {
                    id = c.Id, name = c.Name ?? "",
                    nameText = c.DisplayName, address = c.DisplayAddress
                }).ToList(),
                startWithWindows = settings.StartWithWindows,
                startupBlocked = settings.StartupBlocked,
                keepDisplayAwake = settings.KeepDisplayAwake,
                version = App.Version,
                defaultPort = 24500,
                accent = Theme.Html(Theme.Accent),
                onAccent = Theme.Html(Theme.OnAccent)
            });
        }

        void Post(object message)
        {
            // This does nothing until CoreWebView2 exists, which covers messages sent before
            // start-up or after it failed.
            web.CoreWebView2?.PostWebMessageAsJson(json.Serialize(message));
        }

        static string Str(Dictionary<string, object> map, string key)
        {
            // This returns null for a null map, a missing key or a value that isn't a string.
            return map != null && map.TryGetValue(key, out var v) ? v as string : null;
        }

        static int Num(Dictionary<string, object> map, string key)
        {
            // A missing or null value gives 0. Any other value goes through Convert.ToInt32.
            return map.TryGetValue(key, out var v) && v != null ? Convert.ToInt32(v) : 0;
        }

        void ThemeChanged()
        {
            Theme.ApplyTo(this);
            BackColor = Theme.Background;
            web.DefaultBackgroundColor = Theme.Background;
            PushState();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                settings.ConnectionsChanged -= PushState;
                settings.GeneralChanged -= PushState;
                Theme.Changed -= ThemeChanged;
                // The browser control is disposed here, along with the unsubscriptions, when the
                // form is disposed.
                web.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
