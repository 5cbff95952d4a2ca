/*
 * Tests TitleBar inside a shown ViewerForm: tab selection, the pin, page controls and the hit
 * tests the window uses for dragging and resizing. Open resets the shared settings, sets the
 * pinned flag and adds connections, then waits until the form's environment exists and the bar has
 * reached its PreferredHeight. Clicks are made by invoking the protected OnMouseDown and OnMouseUp
 * through reflection, and positions are counted from the bar's right edge with Theme.Scale applied
 * to its unscaled widths. Private members such as BarHides, selection and pages are read by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ProdDashViewer.Tests
{
    public sealed class TitleBarTests
    {
        private static ViewerSettings Settings => ViewerSettings.Shared;

        // A shown viewer over the given connections, once its pages and bar are laid out.
        private static async Task<(ViewerForm, TitleBar)> Open(bool pinned, params string[] ids)
        {
            StartTests.ClearConnections();
            // The flag is set before ViewerForm is built, so the form starts in that state.
            Settings.TitleBarPinned = pinned;
            // Nothing listens on port 9, so the pages only need to exist, not load.
            foreach (var id in ids) Settings.AddOrUpdate(new Connection { Id = id, Name = id, Address = "http://127.0.0.1:9/" });
            var form = new ViewerForm();
            form.Show();
            var bar = form.Controls.OfType<TitleBar>().Single();
            // Waiting for PreferredHeight matters because every hit-test and click position comes
            // from bar.Height and bar.Width.
            await Ui.Until(() => StartTests.Field<object>(form, "environment") != null && bar.Height == bar.PreferredHeight);
            return (form, bar);
        }

        private static void Click(TitleBar bar, int x, int y)
        {
            // One set of args serves both calls, a single left click at (x, y), sent down then up
            // as a real click arrives.
            var args = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
            foreach (var name in new[] { "OnMouseDown", "OnMouseUp" })
                typeof(TitleBar).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(bar, new object[] { args });
        }

        private static bool BarHides(ViewerForm form) =>
            (bool)typeof(ViewerForm).GetProperty("BarHides", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

        /// <summary>
        /// Widths such as ButtonWidth and PinWidth pass through Theme.Scale for the bar before they
        /// become positions.
        /// </summary>
        private static int Scale(Control c, int pixels) => Theme.Scale(c, pixels);

        [Fact]
        public void AClickOnATabSelectsItsPage() => Ui.Run(async () =>
        {
            var (form, bar) = await Open(true, "one", "two");
            try
            {
                Assert.Equal("one", StartTests.Field<string>(form, "selection"));
                // The tabs are the clickable runs from the left, with caption between them.
                int y = bar.Height / 2;
                // Scanning x from 1 to half the width, a tab starts where x hits HTCLIENT and x -
                // 1 does not; two tabs in the left half give two starts.
                var starts = Enumerable.Range(1, bar.Width / 2)
                    .Where(x => bar.WindowHitTest(new System.Drawing.Point(x, y)) == Native.HTCLIENT
                        && bar.WindowHitTest(new System.Drawing.Point(x - 1, y)) != Native.HTCLIENT)
                    .ToList();
                Assert.Equal(2, starts.Count);

                // Five pixels in from the second tab's start lands inside that tab.
                Click(bar, starts[1] + 5, y);
                Assert.Equal("two", StartTests.Field<string>(form, "selection"));
                // The selection is stored in the shared settings as well as on the form.
                Assert.Equal("two", Settings.Selected);
            }
            finally { Ui.Close(form); }
        });

        [Fact]
        public void ThePinTogglesWhetherTheBarHidesAndIsRemembered() => Ui.Run(async () =>
        {
            var (form, bar) = await Open(true, "one");
            try
            {
                Assert.False(BarHides(form));
                // The pin sits left of the three caption buttons.
                int x = bar.Width - Scale(bar, 3 * TitleBar.ButtonWidth + TitleBar.PinWidth / 2);
                // Reading the file back through a new ViewerSettings shows the change was written
                // to disk and not only held in memory.
                var file = Path.Combine(App.SettingsFolder, "settings.json");

                Click(bar, x, bar.Height / 2);
                Assert.True(BarHides(form));
                Assert.False(Settings.TitleBarPinned);
                Assert.False(new ViewerSettings(file).TitleBarPinned);
                // Unpinning leaves the bar out under the pointer, so the pin is still there.
                Assert.False(bar.Tucked);

                Click(bar, x, bar.Height / 2);
                Assert.False(BarHides(form));
                Assert.True(new ViewerSettings(file).TitleBarPinned);
            }
            finally { Ui.Close(form); }
        });

        [Fact]
        public void AClickOnAPageControlTellsThePage() => Ui.Run(async () =>
        {
            using (var server = new ProdDashServer("Alpha"))
            {
                StartTests.ClearConnections();
                Settings.TitleBarPinned = true;
                // This test needs a loaded page, so it builds its form here instead of through
                // Open.
                Settings.AddOrUpdate(new Connection { Id = "one", Address = server.Address });
                var form = new ViewerForm();
                try
                {
                    form.Show();
                    var bar = form.Controls.OfType<TitleBar>().Single();
                    DashboardPage page = null;
                    // TryGetValue fills page inside the condition, so the wait ends only once the
                    // page exists and has loaded.
                    await Ui.Until(() => StartTests.Field<Dictionary<string, DashboardPage>>(form, "pages").TryGetValue("one", out page)
                        && page.State == DashboardPage.Phase.Loaded);

                    WebBox.Say(page.Web, "{\"type\":\"shell\",\"controls\":[{\"key\":\"view\",\"text\":\"View\"}]}");
                    // The page's controls stand left of the pin.
                    Click(bar, bar.Width - Scale(bar, 3 * TitleBar.ButtonWidth + TitleBar.PinWidth + 12), bar.Height / 2);
                    // The click reaches the page as an "activate" message carrying the control's
                    // key.
                    Assert.Contains(WebBox.Posted(page.Web), m => m.StartsWith("{\"type\":\"activate\",\"key\":\"view\""));
                }
                finally { Ui.Close(form); }
            }
        });

        [Fact]
        public void HitTestsGiveTheWindowItsCaptionMaximizeButtonAndTopEdge() => Ui.Run(async () =>
        {
            var (form, bar) = await Open(true);
            try
            {
                int y = bar.Height / 2, button = Scale(bar, TitleBar.ButtonWidth);
                int Hit(int px, int py) => bar.WindowHitTest(new System.Drawing.Point(px, py));

                // The middle is caption, the second button from the right is maximize, the
                // rightmost stays client for the bar to handle, and y = 1 gives the top edge and
                // its corners.
                Assert.Equal(Native.HTCAPTION, Hit(bar.Width / 2, y));
                Assert.Equal(Native.HTMAXBUTTON, Hit(bar.Width - button - button / 2, y));
                Assert.Equal(Native.HTCLIENT, Hit(bar.Width - button / 2, y));
                Assert.Equal(Native.HTTOP, Hit(bar.Width / 2, 1));
                Assert.Equal(Native.HTTOPLEFT, Hit(0, 1));
                Assert.Equal(Native.HTTOPRIGHT, Hit(bar.Width - 1, 1));

                // The bar's own hit test steps aside where the window answers, and keeps its buttons.
                var screen = bar.PointToScreen(new System.Drawing.Point(bar.Width / 2, y));
                Assert.Equal(Native.HTTRANSPARENT, BarHitTest(bar, screen));
                screen = bar.PointToScreen(new System.Drawing.Point(bar.Width - button / 2, y));
                Assert.NotEqual(Native.HTTRANSPARENT, BarHitTest(bar, screen));

                // A maximized window has no edge to resize by. (Windows does the maximizing, so the bar
                // is told here as LayOutChrome would tell it.)
                bar.Maximized = true;
                // Once maximized, y = 1 answers caption instead of HTTOP.
                Assert.Equal(Native.HTCAPTION, Hit(bar.Width / 2, 1));
            }
            finally { Ui.Close(form); }
        });

        private static int BarHitTest(TitleBar bar, System.Drawing.Point screen)
        {
            // WM_NCHITTEST packs the screen point into lParam, Y in the high 16 bits and X in the
            // low; e.g. (300, 40) gives 0x0028012C.
            var message = Message.Create(bar.Handle, Native.WM_NCHITTEST, IntPtr.Zero, (IntPtr)((screen.Y << 16) | (screen.X & 0xFFFF)));
            var args = new object[] { message };
            typeof(TitleBar).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(bar, args);
            // Message is a struct passed by reference, so the result is read from the args array
            // that Invoke wrote back.
            return (int)((Message)args[0]).Result;
        }
    }
}
