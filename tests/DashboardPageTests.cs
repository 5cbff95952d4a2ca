/*
 * Exercises DashboardPage through a real WebView2 in a shown form, with each test run on the
 * window thread by Ui.Run and waiting on page.State through Ui.Until. Open builds the page, docks
 * its view into the form and starts it without awaiting, so tests follow progress through State,
 * Changed and ShellChanged rather than through the start task. Private fields such as status and
 * retry, and the status view's own string fields, are read by reflection through StartTests.Field.
 * Pages are served by ProdDashServer processes on free loopback ports.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace ProdDashViewer.Tests
{
    public sealed class DashboardPageTests
    {
        // The page as ViewerForm holds it: its view in a shown window, started on the shared environment.
        private static async Task<DashboardPage> Open(Form form, string address)
        {
            // Each page gets a fresh CoreWebView2Environment, and the Connection carries only the
            // Id and Address the page needs to navigate.
            var page = new DashboardPage(new Connection { Id = "page", Address = address }, await CoreWebView2Environment.CreateAsync());
            page.View.Dock = DockStyle.Fill;
            form.Controls.Add(page.View);
            form.Show();
            // The start task is discarded, so an exception from StartAsync does not surface here
            // and tests wait on State instead.
            _ = page.StartAsync();
            return page;
        }

        // What the page's status view says, whether it draws the words itself or holds them in controls.
        private static string StatusText(DashboardPage page)
        {
            var status = StartTests.Field<StatusView>(page, "status");
            // Every non-public string instance field of the status view and each child control's
            // Text are joined by newlines, so Assert.Contains passes however the view keeps its
            // words.
            return string.Join("\n", status.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(status))
                .Concat(status.Controls.Cast<Control>().Select(c => c.Text)));
        }

        [Fact]
        public void APageWhoseServerIsUpLoads() => Ui.Run(async () =>
        {
            using (var server = new ProdDashServer("Alpha", "Beta"))
            using (var form = new Form())
            using (var page = await Open(form, server.Address))
            {
                // Loaded is awaited before CoreWebView2 is read; "Alpha" is the first name passed
                // to the server and is expected as the document title.
                await Ui.Until(() => page.State == DashboardPage.Phase.Loaded);
                Assert.Equal("Alpha", page.Web.CoreWebView2.DocumentTitle);
                Assert.True(page.Web.Visible);
            }
        });

        [Fact]
        public void AClosedPortIsUnreachableInNetworkProblemsWordsAndComesBack() => Ui.Run(async () =>
        {
            // FreePort releases the port it found, so nothing listens there until the second
            // ProdDashServer below binds the same number, which is what lets Reload recover.
            var port = ProdDashServer.FreePort();
            var address = "http://127.0.0.1:" + port + "/";
            using (var form = new Form())
            using (var page = await Open(form, address))
            {
                // Behind another tab, as ViewerForm keeps a page that isn't shown.
                page.View.Visible = false;
                var changes = 0;
                // Counting Changed shows that a hidden page still reports its state change to
                // listeners.
                page.Changed += () => changes++;
                await Ui.Until(() => page.State == DashboardPage.Phase.Unreachable);
                Assert.False(page.Web.Visible);
                // The expected wording comes from NetworkProblem.Describe with CannotConnect and
                // the same Uri, so the test follows whatever text that method produces.
                Assert.Contains(NetworkProblem.Describe(CoreWebView2WebErrorStatus.CannotConnect, new Uri(address)), StatusText(page));
                Assert.True(changes > 0);
                // Worked out while the page was hidden, the column still sits in the middle once it shows.
                page.View.Visible = true;
                var status = StartTests.Field<StatusView>(page, "status");
                // The gap below the first child control must equal the top of glyphBounds within
                // one pixel, which holds when the column is vertically centred; e.g. height 300,
                // control bottom 180 and glyph top 120 give 0.
                Assert.InRange(status.Height - status.Controls[0].Bottom - StartTests.Field<System.Drawing.Rectangle>(status, "glyphBounds").Top, -1, 1);

                using (new ProdDashServer(port, "Alpha"))
                {
                    // Reload is called directly, once the server is up on the same port, rather
                    // than waiting for a retry.
                    page.Reload();
                    await Ui.Until(() => page.State == DashboardPage.Phase.Loaded);
                }
            }
        });

        [Fact]
        public void APageBackFromAFailedLinkStaysWhereItIs() => Ui.Run(async () =>
        {
            using (var server = new ProdDashServer("Alpha"))
            using (var form = new Form())
            using (var page = await Open(form, server.Address))
            {
                await Ui.Until(() => page.State == DashboardPage.Phase.Loaded);
                // A path the server lacks still drives the page to Unreachable, even though its
                // origin answers.
                page.Web.CoreWebView2.Navigate(server.Address + "missing");
                await Ui.Until(() => page.State == DashboardPage.Phase.Unreachable);

                // GoBack returns to the loaded entry in history; the test then checks that the
                // failure left no retry running.
                page.GoBack();
                await Ui.Until(() => page.State == DashboardPage.Phase.Loaded);
                // A retry still due would take the page back to its address from the start.
                Assert.False(StartTests.Field<Timer>(page, "retry").Enabled);
            }
        });

        [Fact]
        public void AShellMessageFillsShellAndRaisesShellChanged() => Ui.Run(async () =>
        {
            using (var server = new ProdDashServer("Alpha"))
            using (var form = new Form())
            using (var page = await Open(form, server.Address))
            {
                await Ui.Until(() => page.State == DashboardPage.Phase.Loaded);
                var changed = 0;
                page.ShellChanged += () => changed++;

                // WebBox.Say delivers the JSON as if the page had posted it; the second control
                // has no key, and the assertions expect it dropped, leaving only "shift".
                WebBox.Say(page.Web, "{\"type\":\"shell\",\"controls\":[{\"key\":\"shift\",\"text\":\"Shift\"},{\"text\":\"no key\"}]," +
                                     "\"alert\":{\"colour\":\"#ff0000\",\"description\":\"Line 2 stopped\"},\"menuOpen\":true," +
                                     "\"colours\":{\"background\":\"#101010\",\"text\":\"#eeeeee\",\"dark\":true}}");
                // One shell message raises ShellChanged exactly once.
                Assert.Equal(1, changed);
                Assert.Equal(new[] { "shift" }, page.Shell.Controls.Select(c => c.Key));
                // Comparing Alert.A by its RGB components shows that "#ff0000" was parsed into a
                // colour.
                Assert.Equal((255, 0, 0), (page.Shell.Alert.A.R, page.Shell.Alert.A.G, page.Shell.Alert.A.B));
                Assert.Equal("Line 2 stopped", page.Shell.Alert.Description);
                Assert.True(page.Shell.AnyMenuOpen);
                Assert.True(page.ShellColours.Dark);

                // A page without colours of its own, or with ones it got wrong, gives none.
                WebBox.Say(page.Web, "{\"type\":\"shell\",\"colours\":{\"background\":\"red\"}}");
                // The second message replaces the whole shell: fields it omits come back null or
                // empty instead of keeping the earlier values.
                Assert.Null(page.ShellColours);
                Assert.Null(page.Shell.Alert);
                Assert.Empty(page.Shell.Controls);
            }
        });

        [Fact]
        public void ANavigationToAnotherOriginIsCancelled() => Ui.Run(async () =>
        {
            using (var server = new ProdDashServer("Alpha"))
            using (var form = new Form())
            using (var page = await Open(form, server.Address))
            {
                await Ui.Until(() => page.State == DashboardPage.Phase.Loaded);
                var core = page.Web.CoreWebView2;
                var seen = new System.Collections.Generic.List<(string Uri, bool Cancel)>();
                // Added after the page subscribed, this handler reads Cancel as the page left it.
                core.NavigationStarting += (s, e) => seen.Add((e.Uri, e.Cancel));

                core.Navigate("http://localhost:" + server.Port + "/elsewhere");
                await Ui.Until(() => seen.Count == 1);
                Assert.True(seen[0].Cancel);

                // A path on the page's own address is let through.
                core.Navigate(server.Address + "modules");
                await Ui.Until(() => seen.Count == 2);
                Assert.False(seen[1].Cancel);
            }
        });
    }
}
