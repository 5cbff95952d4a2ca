/*
 * Hosts one WebView2 dashboard page per configured connection in a single window, under a custom
 * title bar that either takes a strip at the top or slides over the page. Settings changes flow
 * into Sync, which creates, updates or disposes pages, then lays out the bar and shows the
 * selected page; selection, tab order and the full-screen and overlay flags are shared state that
 * most methods read and then pass through LayOutChrome and UpdatePill. A 50 ms timer drives
 * TrackPointer, which shows and hides the bar from the pointer's place using the revealAt and
 * hideAt deadlines. WndProc strips the caption from the non-client area, routes hit tests to the
 * title bar and handles the added window-menu commands. Pages, settings and help all need the
 * browser environment, so OnLoad starts it before anything that depends on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ProdDashViewer
{
    // The whole window is the dashboard; the viewer's own title bar sits at the top.
    // Pinned, it takes its strip above the page; unpinned or in full screen it stays
    // hidden until the pointer comes to the top of the window.
    internal sealed class ViewerForm : Form
    {
        /// <summary>
        /// Registered by its string, so any process registering the same string gets the same
        /// message id; it's static readonly rather than const, which is why WndProc tests it before
        /// its switch instead of as a case.
        /// </summary>
        public static readonly int ShowMessage = Native.RegisterWindowMessage("LandaZo.ProdDashViewer.Show");

        // Window-menu commands we add.
        private const uint IdBack = 0x1010, IdForward = 0x1020, IdReload = 0x1030, IdFullScreen = 0x1040;
        private const uint IdSettings = 0x1050, IdHelp = 0x1060, IdAbout = 0x1070;

        // Win32 values used below.
        private const int WmWindowPosChanged = 0x0047, WmNcRButtonUp = 0x00A5;
        private const uint SwpNoActivate = 0x0010, SwpNoOwnerZOrder = 0x0200;
        private const uint EsSystemRequired = 0x00000001;
        /// <summary>
        /// Attribute 33 is the DWM corner preference; 0 lets Windows choose and 1 asks for square
        /// corners.
        /// </summary>
        private const int DwmwaWindowCornerPreference = 33, CornerDefault = 0, CornerDoNotRound = 1;

        /// <summary>
        /// The form subscribes to this shared instance's change events in the constructor and
        /// writes the selection, pin and full-screen choices back to it.
        /// </summary>
        private readonly ViewerSettings settings = ViewerSettings.Shared;
        /// <summary>
        /// Keyed by connection id; the order of the tabs lives separately in order.
        /// </summary>
        private readonly Dictionary<string, DashboardPage> pages = new Dictionary<string, DashboardPage>();
        private readonly Panel pageHost = new Panel();
        /// <summary>
        /// Fills the page area when there are no connections or the browser couldn't start; it sits
        /// in pageHost with the page views.
        /// </summary>
        private readonly StatusView empty = new StatusView { Dock = DockStyle.Fill, Visible = false };
        private readonly TitleBar titleBar = new TitleBar();
        /// <summary>
        /// Shows the current page's alert while the window is in full screen with the bar hidden;
        /// it's given this form as owner once the handle exists.
        /// </summary>
        private readonly PillWindow pillWindow = new PillWindow();
        // Polls the pointer every 50 ms.
        private readonly Timer pointer = new Timer { Interval = 50 };

        /// <summary>
        /// Null until StartBrowserAsync succeeds and again while RestartBrowser rebuilds; Sync,
        /// ShowSettings and ShowHelp check it before using it.
        /// </summary>
        private CoreWebView2Environment environment;
        /// <summary>
        /// Connection ids in settings order, replaced whole on each Sync; tab steps and Ctrl+number
        /// index into it.
        /// </summary>
        private List<string> order = new List<string>();
        /// <summary>
        /// Can name an id with no page yet (before the browser starts), in which case Current is
        /// null.
        /// </summary>
        private string selection;

        // When the bar is due to show or hide, checked on each tick above.
        private DateTime? hideAt, revealAt;
        private bool fullScreen;
        /// <summary>
        /// fullScreenForElement is set only when the window went full screen because a page element
        /// did, so that leaving the element's full screen also leaves the window's;
        /// elementFullScreen mirrors whether the current page has a full-screen element.
        /// </summary>
        private bool fullScreenForElement, elementFullScreen;
        /// <summary>
        /// True while the bar is shown over the page in the modes where it hides.
        /// </summary>
        private bool overlayOut;
        // While WebView2's restarting the pages after its browser process exited.
        private bool restarting;
        // Keeping the screen from sleeping or the PC from dozing off.
        private bool awake;
        private bool pinned;
        /// <summary>
        /// Both feed SetBoundsCore: restoringFromState is true only during the base handling of the
        /// WM_WINDOWPOSCHANGED that takes the window out of zoomed or minimized.
        /// </summary>
        private bool wasZoomedOrIconic;
        private bool restoringFromState;
        /// <summary>
        /// lastShownState is the last state that was neither minimized nor full screen, set in
        /// OnResize.
        /// </summary>
        private FormWindowState stateBeforeFullScreen, lastShownState;
        private Rectangle boundsBeforeFullScreen;
        private IntPtr systemMenu;
        private SettingsForm settingsForm;
        private HelpForm helpForm;

        /// <summary>
        /// Run inside the page; the &amp;&amp; skips the call where the function doesn't exist.
        /// </summary>
        private const string ExitElementFullScreen = "document.exitFullscreen && document.exitFullscreen()";

        /// <summary>
        /// Null when nothing is selected or the selected id has no page yet.
        /// </summary>
        private DashboardPage Current => selection != null && pages.TryGetValue(selection, out var page) ? page : null;

        /// <summary>
        /// Tabs appear only with two or more connections; with one, the bar carries no tabs and
        /// FlashOverlay does nothing.
        /// </summary>
        private bool HasTabs => order.Count > 1;

        /// <summary>
        /// In full screen the bar always hides; in a window it hides only when unpinned and there's
        /// at least one connection, so with none it keeps its strip.
        /// </summary>
        private bool BarHides => fullScreen || !pinned && order.Count > 0;

        /// <summary>
        /// Builds the controls and subscriptions and places the window before the handle exists;
        /// anything needing a handle waits for OnHandleCreated.
        /// </summary>
        public ViewerForm()
        {
            Text = "ProdDash Viewer";
            Icon = App.Icon;
            // Sizes are scaled by hand through Theme.Scale, so WinForms's own autoscaling is off.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Background;
            KeyPreview = true;

            // The page goes in first and stays behind the bar.
            Controls.Add(pageHost);
            // Added after the page host and brought to front, so where the two overlap the bar is
            // drawn on top.
            Controls.Add(titleBar);
            titleBar.BringToFront();

            pageHost.Controls.Add(empty);
            // Every page view is sized to the host, visible or not, so switching tabs needs no
            // resize.
            pageHost.SizeChanged += (s, e) => FitPages();

            empty.ButtonClicked += () => ShowSettings(true);
            titleBar.TabClicked += SelectConnection;
            titleBar.ControlClicked += ActivateControl;
            titleBar.MinimizeClicked += () => Native.SystemCommand(Handle, Native.SC_MINIMIZE);
            titleBar.MaximizeClicked += ToggleMaximized;
            titleBar.CloseClicked += Close;
            titleBar.ExitFullScreenClicked += () => SetFullScreen(false);
            titleBar.PinClicked += TogglePin;
            // Layout keeps the full-height bar while titleBar.Fading is set; once the fade ends
            // and the bar isn't out, this shrinks it back to the edge strip.
            titleBar.FadeFinished += () => { if (!overlayOut) LayOutChrome(); };

            pinned = settings.TitleBarPinned;

            pointer.Tick += (s, e) => TrackPointer();
            settings.ConnectionsChanged += Sync;
            settings.GeneralChanged += UpdateAwake;
            Theme.Changed += ThemeChanged;

            // StartPosition is Manual, so the bounds set here are kept when the form is shown.
            RestorePlacement();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Handle-bound setup: window attributes, the DPI-scaled minimum size, the added
            // window-menu commands and the pill's owner.
            base.OnHandleCreated(e);
            Theme.ApplyTo(this);
            ApplyFrameMode();
            // 640 by 420 at 96 DPI, scaled for this window by Theme.Scale.
            MinimumSize = new Size(Theme.Scale(this, 640), Theme.Scale(this, 420));
            BuildSystemMenu();
            pillWindow.Owner = this;
            // Has the frame worked out again for the captionless client area.
            Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOZORDER | SwpNoActivate | Native.SWP_FRAMECHANGED | SwpNoOwnerZOrder);
            // Lays out with the handle present, so the bar can take its preferred height for this
            // DPI.
            LayOutChrome();
        }

        /// <summary>
        /// The empty or status view shows at once; the pointer timer starts only once the browser
        /// has started, so with no browser the bar is never tracked.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            selection = settings.Selected;
            // environment is still null here, so only the empty view can show, and Current stays
            // null until Sync makes the pages.
            ShowSelection();

            if (!await StartBrowserAsync()) return;
            // Full screen is restored only after the pages exist, so each new page is created
            // already told it's full screen.
            if (settings.ReopenFullScreen) SetFullScreen(true);
            pointer.Start();
        }

        // Starts the browser, showing the failure and retrying while that fails; without
        // the WebView2 runtime it offers the download and closes.
        private async Task<bool> StartBrowserAsync()
        {
            // Retries without limit until CreateAsync succeeds, the runtime turns out to be
            // missing, or the window is closed during a wait.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    environment = await CoreWebView2Environment.CreateAsync(userDataFolder: App.WebDataFolder);
                    break;
                }
                catch (WebView2RuntimeNotFoundException)
                {
                    if (MessageBox.Show(this, "ProdDash Viewer shows dashboards with the Microsoft Edge WebView2 Runtime, which is part of Windows 11 but missing here.\n\nOpen the page to download it?",
                            "ProdDash Viewer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        App.OpenExternally(new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703"));
                    }
                    // Closing ends the app's use of the window whatever the user answered; false
                    // tells OnLoad not to go on.
                    Close();
                    return false;
                }
                catch (Exception ex)
                {
                    App.Log("WebView2 didn't start: " + ex.Message);
                    empty.ShowFailure("Can’t start the web view", ex.Message);
                    empty.Visible = true;
                    empty.BringToFront();
                    // The wait grows by 5 s a try and stops growing at the sixth: 5 s, 10 s, 15 s
                    // and so on up to 30 s, then 30 s for every later try.
                    await Task.Delay(Math.Min(attempt, 6) * 5000);
                    // The window may have been closed during the wait; with it disposed there's
                    // nothing left to start for.
                    if (IsDisposed) return false;
                }
            }

            // With environment set, Sync now creates a page for every connection.
            Sync();
            if (HasTabs) FlashOverlay(3000);
            return true;
        }

        // WebView2 lost its browser process and won't come back on its own: drop the
        // page objects and start again.
        private void RestartBrowser()
        {
            // Each page forwards its own exit event, so several can fire for one browser exit; the
            // flag lets only the first start a restart until it ends.
            if (restarting) return;
            restarting = true;
            App.Log("WebView2's browser process exited: starting every page again");
            // BeginInvoke runs the rebuild later on the UI thread, outside the page event that
            // reported the exit.
            BeginInvoke(new Action(async () =>
            {
                try
                {
                    // The settings and help windows were made with the old environment, so they're
                    // closed rather than kept.
                    settingsForm?.Close();
                    helpForm?.Close();
                    foreach (var p in pages.Values) p.Dispose();
                    pages.Clear();
                    // With environment null, Sync, ShowSettings and ShowHelp wait until
                    // StartBrowserAsync sets it again.
                    environment = null;
                    // Current is now null, so this leaves any full screen an element had brought
                    // on.
                    SyncElementFullScreen();
                    await Task.Delay(1000);
                    // pages is empty, so the Sync at the end of a successful start builds every
                    // page anew.
                    await StartBrowserAsync();
                }
                catch (Exception ex) { App.Log("restart failed: " + ex); }
                finally { restarting = false; }
            }));
        }

        /// <summary>
        /// Uses the stored window only when it's larger than 200 by 150 and overlaps some screen's
        /// working area, then pulls it onto the screen it mostly lies on; otherwise it centres a
        /// window four fifths the size of the primary working area.
        /// </summary>
        private void RestorePlacement()
        {
            var stored = settings.Window;
            var stored_rect = stored is null ? Rectangle.Empty : new Rectangle(stored.X, stored.Y, stored.Width, stored.Height);
            var is_connected = stored is object && stored_rect.Width > 200 && stored_rect.Height > 150
                && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(stored_rect));

            if (is_connected)
            {
                var work_area = Screen.FromRectangle(stored_rect).WorkingArea;
                // Size is clamped first so the position clamp below can fit the whole window; with
                // a work area of 0,0 to 1920 by 1040 and a stored window at X 1800 and 800 wide, X
                // becomes max(0, min(1800, 1120)) = 1120.
                stored_rect.Width = Math.Min(stored_rect.Width, work_area.Width);
                stored_rect.Height = Math.Min(stored_rect.Height, work_area.Height);
                stored_rect.X = Math.Max(work_area.Left, Math.Min(stored_rect.X, work_area.Right - stored_rect.Width));
                stored_rect.Y = Math.Max(work_area.Top, Math.Min(stored_rect.Y, work_area.Bottom - stored_rect.Height));
                Bounds = stored_rect;

                // Setting lastShownState too means a later minimize or full screen returns to
                // maximized.
                if (stored.Maximized) WindowState = lastShownState = FormWindowState.Maximized;
            }
            else
            {
                var area = Screen.PrimaryScreen.WorkingArea;
                // A 1920 by 1040 working area gives a 1536 by 832 window at 192, 104 from its
                // corner.
                var size = new Size(area.Width * 4 / 5, area.Height * 4 / 5);
                Bounds = new Rectangle(area.Left + (area.Width - size.Width) / 2,
                    area.Top + (area.Height - size.Height) / 2, size.Width, size.Height);
            }
        }

        /// <summary>
        /// Reconciles the pages with settings.Connections: pages whose id is gone are disposed,
        /// existing ones are updated in place, and new ones are created, wired up and started.
        /// </summary>
        private void Sync()
        {
            if (environment is null)
            {
                ShowSelection();
                return;
            }

            var connections = settings.Connections;
            var ids = new HashSet<string>(connections.Select(c => c.Id));

            // ToList takes the ids first, so entries can be removed from pages while going through
            // them.
            foreach (var id in pages.Keys.Where(k => !ids.Contains(k)).ToList())
            {
                pages[id].Dispose();
                pages.Remove(id);
            }

            foreach (var connection in connections)
            {
                if (pages.TryGetValue(connection.Id, out var existing))
                {
                    existing.Update(connection);
                    continue;
                }

                var page = new DashboardPage(connection, environment);
                page.Changed += () => PageChanged(page);
                page.ShellChanged += () => ShellChanged(page);
                // A page asking for full screen is obeyed only when it's the one showing.
                page.FullScreenRequested += on => { if (page == Current) SetFullScreen(on); };
                page.FullScreenElementChanged += on => ElementFullScreen(page, on);
                page.BrowserProcessExited += RestartBrowser;
                page.SettingsRequested += () => ShowSettings();
                // The page gets the same key handler as the form, so its shortcuts work while the
                // web view has the focus.
                page.CommandKey = CommandKey;

                // New views start hidden at the host's size; ShowSelection below decides which one
                // shows.
                page.View.Visible = false;
                page.View.Bounds = pageHost.ClientRectangle;
                pageHost.Controls.Add(page.View);

                pages[connection.Id] = page;
                // A page made while the window is full screen is told so at once, as SetFullScreen
                // would have told it.
                if (fullScreen) page.SetFullScreen(true);
                // Not awaited: each page loads on its own while the rest of Sync goes on.
                page.StartAsync();
            }

            // Read before order is replaced, to tell when the count has just gone from one (or
            // none) to two or more.
            var wasTabbed = HasTabs;
            order = connections.Select(c => c.Id).ToList();
            // A selection whose connection went away falls back to the first connection, or to
            // null when there are none.
            if (selection is null || !pages.ContainsKey(selection)) selection = order.FirstOrDefault();

            // BarHides depends on order.Count, so layout follows the new connection list before
            // the page is shown.
            LayOutChrome();
            ShowSelection();
            RefreshTabs();

            // A second dashboard arrives with its tab — show it for a moment; with one
            // there's nothing for it to say, so it stays away.
            if (HasTabs && !wasTabbed && IsHandleCreated && Visible) FlashOverlay(3000);

            UpdateAwake();
        }

        private void FitPages()
        {
            foreach (var page in pages.Values) page.View.Bounds = pageHost.ClientRectangle;
        }

        private void PageChanged(DashboardPage page)
        {
            RefreshTabs();
            // Only the showing page's name goes in the title; the tabs refresh for any page.
            if (page == Current) UpdateTitle();
        }

        /// <summary>
        /// Shell state (bar controls, colours, alert) only reaches the bar, the frame colour and
        /// the pill for the page that's showing.
        /// </summary>
        private void ShellChanged(DashboardPage page)
        {
            RefreshTabs();
            if (page != Current) return;
            titleBar.SetShell(page.Shell, page, page.ShellColours);
            ApplyFrameMode();
            UpdatePill();
        }

        /// <summary>
        /// Tells the page where to open the control's menu, in the page's own units: screen pixels
        /// relative to the web view divided by the DPI scale.
        /// </summary>
        private void ActivateControl(ShellControl control, Rectangle bounds)
        {
            var page = Current;
            if (page?.Web.CoreWebView2 is null) return;

            // The page opens the control at the control's right edge, below the bar.
            var controlScreen = titleBar.RectangleToScreen(bounds);
            var pageScreen = page.Web.RectangleToScreen(page.Web.ClientRectangle);
            // At 144 DPI the scale is 1.5, so a control whose right edge is 1200 screen pixels
            // right of the page's left edge gives 800.
            double scale = DeviceDpi / 96d;
            // With the bar hidden or tucked, the offset is 0; Max keeps it from going negative
            // when the bar's bottom lies above the page's top.
            int overlayBottom = titleBar.Visible && !titleBar.Tucked
                ? titleBar.RectangleToScreen(titleBar.ClientRectangle).Bottom
                : pageScreen.Top;

            page.Focus();
            page.Activate(control.Key,
                (controlScreen.Right - pageScreen.Left) / scale,
                Math.Max(0, overlayBottom - pageScreen.Top) / scale);
        }

        /// <summary>
        /// Shows only the current page's view, and the empty view only when there are no
        /// connections, then brings the title, bar, frame colour, pill and element full screen in
        /// line with the selection.
        /// </summary>
        private void ShowSelection()
        {
            var page = Current;
            foreach (var p in pages.Values) p.View.Visible = p == page;

            // The local empty shadows the field, which is why the field is reached as this.empty.
            var empty = settings.Connections.Count == 0;
            if (empty) this.empty.ShowEmpty();
            this.empty.Visible = empty;
            if (page != null)
            {
                page.View.BringToFront();
                // Focus moves into the page only when this window already has it, so it isn't
                // taken from another window.
                if (ContainsFocus) page.Focus();
            }

            // With no selection the last stored one is left as it was.
            if (selection != null) settings.Selected = selection;

            UpdateTitle();
            titleBar.SetShell(page?.Shell ?? ShellState.None, page, page?.ShellColours);
            ApplyFrameMode();
            UpdatePill();
            SyncElementFullScreen();
        }

        // Follows the current page's full-screen element, leaving the full screen it
        // brought on once there's none.
        private void SyncElementFullScreen()
        {
            var page = Current;
            bool on = page?.Web.CoreWebView2?.ContainsFullScreenElement ?? false;
            if (on == elementFullScreen) return;
            elementFullScreen = on;
            if (!on && fullScreenForElement)
            {
                fullScreenForElement = false;
                SetFullScreen(false, remember: false);
            }
        }

        private void UpdateTitle()
        {
            Text = Current != null
                ? Current.Connection.DisplayName + " - ProdDash Viewer" : "ProdDash Viewer";
            titleBar.Caption = Text;
        }

        /// <summary>
        /// Builds one tab per connection that has a page, in settings order, or an empty list when
        /// there's only one or none; a page without an alert gives null alert fields.
        /// </summary>
        private void RefreshTabs()
        {
            var tabs = HasTabs
                ? order.Where(pages.ContainsKey).Select(id => new TitleBar.Tab
                {
                    Id = id,
                    Title = pages[id].Connection.DisplayName,
                    Address = pages[id].Connection.DisplayAddress,
                    Unreachable = pages[id].State == DashboardPage.Phase.Unreachable,
                    AlertDot = pages[id].Shell.Alert?.A,
                    AlertText = pages[id].Shell.Alert?.Description
                }).ToList()
                : new List<TitleBar.Tab>();
            titleBar.SetTabs(tabs, selection);
        }

        /// <summary>
        /// Unknown ids are ignored; choosing the showing tab again only flashes the bar.
        /// </summary>
        private void SelectConnection(string id)
        {
            if (!pages.ContainsKey(id)) return;
            if (id != selection)
            {
                // The outgoing page leaves its element's full screen and closes its menus before
                // it's hidden.
                if (elementFullScreen) Current?.Web.CoreWebView2?.ExecuteScriptAsync(ExitElementFullScreen);
                Current?.CloseMenus();
                selection = id;
                ShowSelection();
                RefreshTabs();
                Current?.Focus();
            }
            // Shows the bar for 2 s where it hides; FlashOverlay does nothing otherwise.
            FlashOverlay(2000);
        }

        private void SelectIndex(int index)
        {
            if (index >= 0 && index < order.Count) SelectConnection(order[index]);
        }

        /// <summary>
        /// Steps through order with wraparound; a selection not in order counts as the first. With
        /// three tabs, -1 from index 0 gives (0 - 1 + 3) % 3 = 2, the last.
        /// </summary>
        private void Step(int delta)
        {
            if (order.Count == 0) return;
            var index = Math.Max(order.IndexOf(selection), 0);
            SelectIndex((index + delta + order.Count) % order.Count);
        }

        // --- Title bar over the page / its own strip: sized and shown by where we are ---

        private void LayOutChrome()
        {
            // Two modes: a fixed strip above the page, or a page over the whole client area with
            // the bar either out over it or reduced to an edge strip (hidden entirely in full
            // screen).
            var client = ClientRectangle;
            int height = titleBar.PreferredHeight;

            titleBar.Overlay = fullScreen;
            titleBar.Pinned = pinned;
            titleBar.Maximized = !fullScreen && WindowState == FormWindowState.Maximized;

            if (!BarHides)
            {
                // The page starts below the bar.
                titleBar.OverPage = false;
                titleBar.Tucked = false;
                titleBar.Bounds = new Rectangle(0, 0, client.Width, height);
                titleBar.Visible = true;
                titleBar.SetShown(true);
                // Max keeps the host's height from going negative in a window shorter than the
                // bar.
                pageHost.Bounds = new Rectangle(0, height, client.Width, Math.Max(0, client.Height - height));
            }
            else
            {
                pageHost.Bounds = client;
                // While the bar is still fading out it's laid out at full height so the fade has
                // something to show.
                bool overlay = overlayOut || titleBar.Fading;
                // OverPage applies only in a window; in full screen the Overlay flag set above
                // covers it.
                titleBar.OverPage = overlay && !fullScreen;
                titleBar.Tucked = !overlay && !fullScreen;

                if (overlay)
                {
                    titleBar.Bounds = new Rectangle(0, 0, client.Width, height);
                    titleBar.Visible = true;
                }
                else
                {
                    titleBar.SetShown(false);
                    // In a window, only a thin strip along the top stays for the resize edge.
                    titleBar.Bounds = new Rectangle(0, 0, client.Width, titleBar.TopEdgeHeight);
                    // In full screen there's no resize edge to keep, so the hidden bar isn't
                    // visible at all.
                    titleBar.Visible = !fullScreen;
                }
                // The page host now covers the bar's area, so the bar is brought above it again.
                if (titleBar.Visible) titleBar.BringToFront();
            }

            // The pill depends on overlayOut and full screen, both settled here.
            UpdatePill();
        }

        private void ShowOverlay()
        {
            // Nothing to do when the bar's already out, when it doesn't hide, or while an element
            // is full screen.
            if (overlayOut || !BarHides || elementFullScreen) return;
            overlayOut = true;
            // Layout runs first so the bar has its full height before it fades in.
            LayOutChrome();
            titleBar.SetShown(true, animate: true);
        }

        private void HideOverlay()
        {
            // A pending hide is cancelled even when the bar is already in.
            hideAt = null;
            if (!overlayOut) return;
            overlayOut = false;
            // The fade starts before layout; layout keeps the full bar while it fades and
            // FadeFinished lays it out again at the end.
            titleBar.SetShown(false, animate: true);
            LayOutChrome();
        }

        /// <summary>
        /// Shows the bar and leaves TrackPointer to hide it when the deadline passes, unless the
        /// pointer is on the bar then, which cancels the deadline; skipped with no tabs, while an
        /// element is full screen or while one of the page's menus is open.
        /// </summary>
        private void FlashOverlay(int milliseconds)
        {
            if (!BarHides || !HasTabs || elementFullScreen || Current?.Shell.AnyMenuOpen == true) return;
            ShowOverlay();
            hideAt = DateTime.UtcNow.AddMilliseconds(milliseconds);
        }

        private void TogglePin()
        {
            pinned = !pinned;
            settings.TitleBarPinned = pinned;
            hideAt = revealAt = null;
            // Unpinning leaves the bar out over the page, so it doesn't vanish under the pointer;
            // TrackPointer hides it 800 ms after the pointer leaves. Pinning sets this false.
            overlayOut = BarHides;
            LayOutChrome();
            titleBar.SetShown(true);
        }

        // --- Tucking the bar away, and bringing it back when the pointer comes up ---

        // Reveals the bar once the pointer stays at the top edge (at once in full screen),
        // and hides it once the pointer has been away from it for a while.
        private void TrackPointer()
        {
            // With the bar in its fixed strip there's nothing to track, so every deadline and the
            // overlay flag are cleared.
            if (!BarHides)
            {
                hideAt = revealAt = null;
                overlayOut = false;
                return;
            }

            // Minimized, hidden or showing an element full screen, the bar is put away and no
            // reveal is pending.
            if (elementFullScreen || WindowState == FormWindowState.Minimized || !Visible)
            {
                revealAt = null;
                if (overlayOut) HideOverlay();
                return;
            }

            // An open menu keeps the bar out and cancels any hide.
            if (Current?.Shell.AnyMenuOpen == true) { hideAt = null; return; }

            if (PointerInRevealZone())
            {
                hideAt = null;
                if (overlayOut) return;
                // The first tick in the zone sets the deadline: 200 ms in a window, so about four
                // 50 ms ticks pass before the bar shows; in full screen the deadline is now, so it
                // shows on that same tick.
                revealAt ??= DateTime.UtcNow.AddMilliseconds(fullScreen ? 0 : 200);
                if (DateTime.UtcNow >= revealAt.Value)
                {
                    revealAt = null;
                    ShowOverlay();
                }
            }
            else
            {
                revealAt = null;
                if (!overlayOut) return;
                // The first tick away sets an 800 ms deadline and a later tick hides the bar;
                // coming back into the zone before then clears it.
                if (hideAt is null) hideAt = DateTime.UtcNow.AddMilliseconds(800);
                else if (DateTime.UtcNow >= hideAt.Value) HideOverlay();
            }
        }

        /// <summary>
        /// The zone is the top of the client area: the whole bar while it's out, so moving along it
        /// keeps it out, a strip two scaled pixels high in full screen, and the resize-edge strip
        /// in a window.
        /// </summary>
        private bool PointerInRevealZone()
        {
            var cursor = Cursor.Position;
            var client = RectangleToScreen(ClientRectangle);
            int height = overlayOut ? titleBar.Height
                : fullScreen ? Theme.Scale(this, 2)
                : titleBar.TopEdgeHeight;
            if (!new Rectangle(client.Left, client.Top, client.Width, height).Contains(cursor)) return false;

            // Only when the window under the pointer is this one, not another above it.
            var point = new Native.POINT { X = cursor.X, Y = cursor.Y };
            // GA_ROOT walks up to the top-level window, so a child window under the pointer counts
            // as this one while another application's window above it does not.
            return Native.GetAncestor(Native.WindowFromPoint(point), Native.GA_ROOT) == Handle;
        }

        private void UpdatePill()
        {
            var alert = Current?.Shell.Alert;
            // The pill shows only in full screen with the bar hidden, no element full screen, an
            // alert on the current page and the window shown and not minimized; in every other
            // case it's hidden.
            if (fullScreen && !overlayOut && !elementFullScreen && alert != null && Visible
                && WindowState != FormWindowState.Minimized && IsHandleCreated)
                pillWindow.ShowAlert(alert, RectangleToScreen(ClientRectangle));
            else
                pillWindow.HideAlert();
        }

        private void ToggleFullScreen()
        {
            // F11 leaves the element's own full screen when an element is in full screen ...
            if (elementFullScreen) Current?.Web.CoreWebView2?.ExecuteScriptAsync(ExitElementFullScreen);
            else SetFullScreen(!fullScreen);
        }

        /// <summary>
        /// Passing remember as false changes the window without changing the stored choice to
        /// reopen in full screen; element-driven full screen uses that.
        /// </summary>
        private void SetFullScreen(bool on, bool remember = true)
        {
            if (on == fullScreen) return;

            if (on)
            {
                // A minimized window is stored as the state it last showed in, so leaving full
                // screen never returns it minimized.
                stateBeforeFullScreen = WindowState == FormWindowState.Minimized ? lastShownState : WindowState;
                // RestoreBounds gives the normal-window bounds when the window is maximized or
                // minimized.
                boundsBeforeFullScreen = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                var screen = Screen.FromControl(this).Bounds;

                // Out of any maximized state before going borderless.
                if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                // The whole screen, taskbar included.
                Bounds = screen;
                // Square corners while the window fills the screen.
                Native.SetWindowAttribute(Handle, DwmwaWindowCornerPreference, CornerDoNotRound);
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                Native.SetWindowAttribute(Handle, DwmwaWindowCornerPreference, CornerDefault);
                // Back to the place and state from before full screen.
                Bounds = boundsBeforeFullScreen;
                // Bounds are set before the state, so a maximized window also keeps these as its
                // normal bounds.
                WindowState = stateBeforeFullScreen;
                // Going in passed through Normal before fullScreen was set, and OnResize took that as
                // the shown state.
                lastShownState = stateBeforeFullScreen;
                // Theme, frame colour and the added menu commands are put back after the border
                // style changes; BuildSystemMenu adds the commands only if the menu no longer has
                // IdBack.
                Theme.ApplyTo(this);
                ApplyFrameMode();
                BuildSystemMenu();
            }
            // fullScreen changes only after the window has moved, so OnResize during the change
            // still sees the old value.
            fullScreen = on;
            overlayOut = false;
            hideAt = revealAt = null;
            if (remember) settings.ReopenFullScreen = on;

            LayOutChrome();
            // Every page is told, not just the one showing.
            foreach (var page in pages.Values) page.SetFullScreen(on);
            Current?.Focus();
        }

        private void ToggleMaximized()
        {
            // Ignored in full screen; otherwise Windows does the maximize or restore, chosen by
            // IsZoomed.
            if (fullScreen) return;
            Native.SystemCommand(Handle, Native.IsZoomed(Handle) ? Native.SC_RESTORE : Native.SC_MAXIMIZE);
        }

        // An element of the page going full screen takes the window into full screen; that ends with it.
        private void ElementFullScreen(DashboardPage page, bool on)
        {
            // Only the showing page's element counts; others are caught by SyncElementFullScreen
            // on switching.
            if (page != Current) return;
            elementFullScreen = on;
            if (on)
            {
                HideOverlay();
                if (!fullScreen)
                {
                    // Marked only when this call brought full screen on, so a window already full
                    // screen stays so after the element leaves.
                    SetFullScreen(true, remember: false);
                    fullScreenForElement = true;
                }
            }
            else if (fullScreenForElement)
            {
                fullScreenForElement = false;
                SetFullScreen(false, remember: false);
            }
            UpdatePill();
        }

        /// <summary>
        /// CommandKey is tried first, so its keys are consumed before the focused control sees
        /// them.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            => CommandKey(keyData) || base.ProcessCmdKey(ref msg, keyData);

        // Back/forward/refresh/full screen from the browser keys and the keyboard, whoever
        // has the focus — the page's own text boxes included, it being the app's.
        private bool CommandKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Alt | Keys.Left:
                case Keys.BrowserBack: Current?.GoBack(); return true;
                case Keys.Alt | Keys.Right:
                case Keys.BrowserForward: Current?.GoForward(); return true;
                case Keys.F5:
                case Keys.Control | Keys.R:
                case Keys.BrowserRefresh: Current?.Reload(); return true;
                case Keys.F11: ToggleFullScreen(); return true;
                case Keys.Control | Keys.Oemcomma: ShowSettings(); return true;
                case Keys.F1: ShowHelp(); return true;

                // Tab switching keys are consumed only with tabs; otherwise they fall through to
                // the focused control.
                case Keys.Control | Keys.Tab:
                case Keys.Control | Keys.PageDown:
                    if (HasTabs) { Step(1); return true; }
                    break;
                case Keys.Control | Keys.Shift | Keys.Tab:
                case Keys.Control | Keys.PageUp:
                    if (HasTabs) { Step(-1); return true; }
                    break;
            }

            var key = keyData & Keys.KeyCode;
            // The modifiers must be Control alone, so Ctrl+Shift with a digit is left alone.
            if ((keyData & Keys.Modifiers) == Keys.Control && HasTabs)
            {
                // Ctrl+1 to Ctrl+8, top row or keypad, pick that tab; Ctrl+9 picks the last.
                // Ctrl+3 gives 3 and index 2, and with only two tabs SelectIndex ignores it;
                // Ctrl+9 with five tabs gives index 4.
                int number = key >= Keys.D1 && key <= Keys.D9 ? (int)key - (int)Keys.D0
                    : key >= Keys.NumPad1 && key <= Keys.NumPad9 ? (int)key - (int)Keys.NumPad0
                    : 0;
                if (number > 0)
                {
                    SelectIndex(number == 9 ? order.Count - 1 : number - 1);
                    return true;
                }
            }
            return false;
        }

        // --- The window menu ---

        private void BuildSystemMenu()
        {
            // GetMenuState returns all bits set for an id the menu lacks, so the commands are
            // appended only when IdBack isn't there, and repeated calls don't add them twice.
            systemMenu = Native.GetSystemMenu(Handle, false);
            if (systemMenu == IntPtr.Zero || Native.GetMenuState(systemMenu, IdBack, Native.MF_BYCOMMAND) != uint.MaxValue) return;

            // A null text appends a separator with id 0.
            void Add(uint id, string text) => Native.AppendMenu(systemMenu,
                (uint)(text is null ? Native.MF_SEPARATOR : Native.MF_STRING), (UIntPtr)id, text);

            Add(0, null);
            Add(IdBack, "Back\tAlt+Left");
            Add(IdForward, "Forward\tAlt+Right");
            Add(IdReload, "Refresh\tF5");
            Add(0, null);
            Add(IdFullScreen, "Full screen\tF11");
            Add(0, null);
            Add(IdSettings, "Settings…\tCtrl+,");
            Add(IdHelp, "Help\tF1");
            Add(IdAbout, "About ProdDash Viewer");
        }

        /// <summary>
        /// Opens the window menu at a screen point itself, greying the standard items to match the
        /// window: Restore only when maximized, Move, Size and Maximize only when not.
        /// </summary>
        private void ShowWindowMenu(Point at)
        {
            if (systemMenu == IntPtr.Zero) return;

            void Enable(uint id, bool on) => Native.EnableMenuItem(systemMenu, id, (uint)(on ? Native.MF_ENABLED : Native.MF_GRAYED));

            bool zoomed = Native.IsZoomed(Handle);
            Enable(Native.SC_RESTORE, zoomed);
            Enable(Native.SC_MOVE, !zoomed);
            Enable(Native.SC_SIZE, !zoomed);
            Enable(Native.SC_MINIMIZE, true);
            Enable(Native.SC_MAXIMIZE, !zoomed);
            Enable(Native.SC_CLOSE, true);
            UpdateSystemMenu();

            // TPM_RETURNCMD returns the chosen id instead of sending it; posting it as
            // WM_SYSCOMMAND sends the added commands and the standard ones through the same
            // WndProc path. Zero means the menu was dismissed.
            uint id = Native.TrackPopupMenuEx(systemMenu, Native.TPM_RETURNCMD | Native.TPM_RIGHTBUTTON, at.X, at.Y, Handle, IntPtr.Zero);
            if (id != 0) Native.PostMessage(Handle, Native.WM_SYSCOMMAND, (IntPtr)(long)id, IntPtr.Zero);
        }

        /// <summary>
        /// Back and Forward are greyed unless the current page can go that way, Refresh with no
        /// page, and Full screen is checked while it's on.
        /// </summary>
        private void UpdateSystemMenu()
        {
            var page = Current;
            Native.EnableMenuItem(systemMenu, IdBack, (uint)(page?.CanGoBack == true ? Native.MF_ENABLED : Native.MF_GRAYED));
            Native.EnableMenuItem(systemMenu, IdForward, (uint)(page?.CanGoForward == true ? Native.MF_ENABLED : Native.MF_GRAYED));
            Native.EnableMenuItem(systemMenu, IdReload, (uint)(page is null ? Native.MF_GRAYED : Native.MF_ENABLED));
            Native.CheckMenuItem(systemMenu, IdFullScreen, (uint)(fullScreen ? Native.MF_CHECKED : Native.MF_UNCHECKED));
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == ShowMessage)
            {
                BringForward();
                return;
            }

            switch (m.Msg)
            {
                // restoringFromState is true only for the one base call during which the window
                // leaves zoomed or minimized; SetBoundsCore drops bounds set in that time.
                case WmWindowPosChanged:
                    // Coming back from zoomed or minimized: the bounds set while this is
                    // handled are ignored, so the window keeps the place it's restored to.
                    bool zoomed = Native.IsZoomed(Handle) || Native.IsIconic(Handle);
                    restoringFromState = wasZoomedOrIconic && !zoomed;
                    wasZoomedOrIconic = zoomed;
                    try { base.WndProc(ref m); }
                    finally { restoringFromState = false; }
                    return;

                // wParam non-zero means lParam holds the size-calculation structure, whose first
                // rectangle's top is at byte offset 4; the default handling sets the side and
                // bottom borders and then the old top is written back.
                case Native.WM_NCCALCSIZE:
                    // The client area keeps its top where it was, with no caption above it;
                    // when the window's zoomed, the frame hangs off the screen, so the top
                    // moves down by its thickness.
                    if (m.WParam != IntPtr.Zero && FormBorderStyle != FormBorderStyle.None)
                    {
                        int top = Marshal.ReadInt32(m.LParam, 4);
                        base.WndProc(ref m);
                        if (Native.IsZoomed(Handle)) top += Native.FrameThickness(Handle);
                        Marshal.WriteInt32(m.LParam, 4, top);
                        m.Result = IntPtr.Zero;
                        return;
                    }
                    break;

                // After the default answer, any hit in the client area that falls on the visible
                // bar is replaced by the bar's own answer, worked out in its coordinates; that is
                // what gives the bar its caption, resize edge and maximize button. Full screen
                // skips it.
                case Native.WM_NCHITTEST:
                    base.WndProc(ref m);
                    if (!fullScreen && (int)m.Result == Native.HTCLIENT)
                    {
                        var at = PointToClient(Native.PointFromLParam(m.LParam));
                        if (titleBar.Visible && titleBar.Bounds.Contains(at))
                            m.Result = (IntPtr)titleBar.WindowHitTest(new Point(at.X - titleBar.Left, at.Y - titleBar.Top));
                    }
                    return;

                // The maximize button, in our own bar, pressed like the real one: Windows
                // tracks the highlight and fires on release (WM_NCLBUTTONUP comes straight
                // to us for the captionless window).
                case Native.WM_NCMOUSEMOVE when (int)m.WParam == Native.HTMAXBUTTON:
                    // TrackNonClientLeave asks for WM_NCMOUSELEAVE, which clears the hot state
                    // when the pointer leaves the non-client area.
                    titleBar.SetMaximizeHot(true);
                    Native.TrackNonClientLeave(Handle);
                    m.Result = IntPtr.Zero;
                    return;
                case Native.WM_NCMOUSEMOVE:
                    titleBar.SetMaximizeHot(false);
                    break;
                case Native.WM_NCMOUSELEAVE:
                    titleBar.SetMaximizeHot(false);
                    break;

                // The press only arms the button; the release on it toggles, and a release after
                // the pointer moves off does nothing.
                case Native.WM_NCLBUTTONDOWN when (int)m.WParam == Native.HTMAXBUTTON:
                    titleBar.MaximizePressed = true;
                    m.Result = IntPtr.Zero;
                    return;
                case Native.WM_NCLBUTTONDOWN:
                    // A press on the bar or the frame closes the page's open menus.
                    Current?.CloseMenus();
                    break;
                case Native.WM_NCLBUTTONUP when (int)m.WParam == Native.HTMAXBUTTON:
                    bool armed = titleBar.MaximizePressed;
                    titleBar.MaximizePressed = false;
                    if (armed) ToggleMaximized();
                    m.Result = IntPtr.Zero;
                    return;
                // Double-clicks on the button are taken here and not passed to the default
                // handling.
                case Native.WM_NCLBUTTONDBLCLK when (int)m.WParam == Native.HTMAXBUTTON:
                    m.Result = IntPtr.Zero;
                    return;

                // A right-click on the caption opens the window menu on release; on the
                // maximize button it does nothing.
                case Native.WM_NCRBUTTONDOWN:
                    // Swallowed on the caption and the maximize button, so the default handling
                    // doesn't act on the press.
                    if ((int)m.WParam == Native.HTMAXBUTTON || (int)m.WParam == Native.HTCAPTION)
                    {
                        m.Result = IntPtr.Zero;
                        return;
                    }
                    break;
                case WmNcRButtonUp:
                    if ((int)m.WParam == Native.HTCAPTION) ShowWindowMenu(Native.PointFromLParam(m.LParam));
                    if ((int)m.WParam == Native.HTMAXBUTTON || (int)m.WParam == Native.HTCAPTION)
                    {
                        m.Result = IntPtr.Zero;
                        return;
                    }
                    break;

                case Native.WM_SYSCOMMAND:
                    // Windows uses the low four bits of the command internally, so they're masked
                    // off; the added ids are handled here and every other command goes on to the
                    // base.
                    switch ((uint)m.WParam.ToInt64() & 0xFFF0)
                    {
                        case IdBack: Current?.GoBack(); return;
                        case IdForward: Current?.GoForward(); return;
                        case IdReload: Current?.Reload(); return;
                        case IdFullScreen: ToggleFullScreen(); return;
                        case IdSettings: ShowSettings(); return;
                        case IdHelp: ShowHelp(); return;
                        case IdAbout: ShowAbout(); return;
                    }
                    break;

                case Native.WM_INITMENUPOPUP:
                    // A non-zero high word marks the window menu, so its items are brought up to
                    // date also when Windows opens it itself, as with Alt+Space.
                    if ((m.LParam.ToInt64() >> 16 & 0xFFFF) != 0) UpdateSystemMenu();
                    break;

                case Native.WM_SETTINGCHANGE:
                    // Windows sends this setting name when its light or dark colours change.
                    if (m.LParam != IntPtr.Zero && Marshal.PtrToStringUni(m.LParam) == "ImmersiveColorSet") Theme.Refresh();
                    break;
            }
            base.WndProc(ref m);
        }

        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            // Bounds asked for while the window comes back from zoomed or minimized are dropped.
            if (restoringFromState) return;
            base.SetBoundsCore(x, y, width, height, specified);
        }

        // A second launch just brings this one forward.
        private void BringForward()
        {
            // A minimized window is restored before it's brought to the front.
            if (WindowState == FormWindowState.Minimized) Native.ShowWindow(Handle, Native.SW_RESTORE);
            Show();
            Activate();
            Native.SetForegroundWindow(Handle);
        }

        private void ShowSettings(bool addConnection = false)
        {
            // Only one settings window at a time; a second request raises the one already open,
            // restoring it if minimized.
            if (environment is null) return; // still starting the WebView2 browser

            if (settingsForm is null || settingsForm.IsDisposed)
            {
                settingsForm = new SettingsForm(environment) { Owner = this };
                settingsForm.Show();
            }
            else
            {
                if (settingsForm.WindowState == FormWindowState.Minimized) settingsForm.WindowState = FormWindowState.Normal;
                settingsForm.Activate();
            }
            // The empty view's button asks the settings to start adding a connection.
            if (addConnection) settingsForm.RequestAdd();
        }

        private void ShowHelp()
        {
            if (environment is null) return; // still starting the WebView2 browser

            if (helpForm is null || helpForm.IsDisposed)
            {
                helpForm = new HelpForm(environment) { Owner = this };
                helpForm.Show();
            }
            else helpForm.Activate();
        }

        private void ShowAbout() => MessageBox.Show(this, "ProdDash Viewer " + App.Version + "\n\nShows ProdDash dashboards — one installation, or several with a tab for each.\n\n© 2026 LandaZo",
            "About ProdDash Viewer", MessageBoxButtons.OK, MessageBoxIcon.Information);

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The state to go back to after full screen or minimizing: never minimized.
            if (WindowState != FormWindowState.Minimized && !fullScreen) lastShownState = WindowState;
            // Relayout follows the maximized state and size; UpdateAwake stops keeping the display
            // on when minimized.
            LayOutChrome();
            UpdateAwake();
        }

        protected override void OnActivated(EventArgs e) { base.OnActivated(e); titleBar.Active = true; }
        protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); titleBar.Active = false; }
        /// <summary>
        /// The pill is placed from the window's screen rectangle, so it follows the window.
        /// </summary>
        protected override void OnMove(EventArgs e) { base.OnMove(e); UpdatePill(); }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateAwake(); UpdatePill(); }

        // --- Keeping the screen awake while the window's up ---

        private void UpdateAwake()
        {
            // Only with the setting on, at least one connection, and the window shown and not
            // minimized; the call is made only when that changes.
            bool want = settings.KeepDisplayAwake && order.Count > 0 && Visible && WindowState != FormWindowState.Minimized;
            if (want == awake) return;
            awake = want;
            // ES_CONTINUOUS alone clears the earlier request; with the other flags it holds off
            // both sleep and display power-off until cleared.
            Native.SetThreadExecutionState(want ? Native.ES_CONTINUOUS | EsSystemRequired | Native.ES_DISPLAY_REQUIRED : Native.ES_CONTINUOUS);
        }

        private void ApplyFrameMode()
        {
            if (!IsHandleCreated) return;
            var shell = Current?.ShellColours;
            // The frame is dark when the current page's shell colours say so, or when the app
            // theme is dark where no page gives colours.
            Native.SetWindowAttribute(Handle, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, (shell?.Dark ?? Theme.Dark) ? 1 : 0);
        }

        private void ThemeChanged()
        {
            BackColor = Theme.Background;
            Theme.ApplyTo(this);
            ApplyFrameMode();
            // Each page is told of the theme change as well, not only the window.
            foreach (var page in pages.Values) page.ThemeChanged();
            titleBar.Invalidate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Nothing is saved when a handler cancelled the close.
            if (e.Cancel) return;

            // The saved bounds are always those of a normal window: from before full screen if in
            // it, or RestoreBounds when maximized or minimized.
            var bounds = fullScreen ? boundsBeforeFullScreen : WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            var shown = fullScreen ? stateBeforeFullScreen : WindowState == FormWindowState.Minimized ? lastShownState : WindowState;
            settings.Window = new StoredWindow
            {
                X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height,
                Maximized = shown == FormWindowState.Maximized
            };

            // Full screen is reopened next time only if it was chosen, not brought on by an
            // element.
            settings.ReopenFullScreen = fullScreen && !fullScreenForElement;
            pointer.Stop();
            pillWindow.HideAlert();
            // The keep-awake request is cleared on the way out.
            if (awake) Native.SetThreadExecutionState(Native.ES_CONTINUOUS);
        }
    }
}
