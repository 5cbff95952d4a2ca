/*
 * Drives SettingsForm through its WebView2 message channel: tests post JSON with WebBox.Say as the
 * settings page would, and read back what the form posted through WebBox.Posted. WithForm opens
 * the form, waits for CoreWebView2, sends "ready" and then runs the body, clearing the shared
 * ViewerSettings connections before and after so each test starts and ends with none. Messages are
 * built and parsed with JavaScriptSerializer, so the form's replies come back as dictionaries
 * keyed by field name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ProdDashViewer.Tests
{
    public sealed class SettingsFormTests
    {
        /// <summary>
        /// This is the same shared instance the form edits, so assertions read the form's changes
        /// directly.
        /// </summary>
        static readonly ViewerSettings settings = ViewerSettings.Shared;
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        [Fact]
        public void SaveStoresAGoodAddressAndNothingElse() => WithForm(async web =>
        {
            // The name is trimmed and the bare host gains a scheme, port 24500 and a trailing
            // slash, as the next assertion expects.
            Say(web, new { type = "save", connection = new { name = " Line 1 ", address = "line1" } });
            await Ui.Until(() => Sent(web, "saved").Any());
            var stored = settings.Connections.Single();
            Assert.Equal(("Line 1", "http://line1:24500/"), (stored.Name, stored.Address));
            // The "saved" reply carries the id the settings assigned, so the page can match it to
            // the stored connection.
            Assert.Equal(stored.Id, Sent(web, "saved")[0]["id"]);

            // An ftp address is refused with "saveFailed", and the first connection stays the only
            // one.
            Say(web, new { type = "save", connection = new { name = "Line 2", address = "ftp://line2" } });
            await Ui.Until(() => Sent(web, "saveFailed").Any());
            Assert.Single(settings.Connections);
        });

        [Fact]
        public void ProbeAnswersEachRequestByNumber() => WithForm(async web =>
        {
            // Replies are matched by request number: a blank address is answered "empty" and a
            // non-http scheme "invalid", one reply each.
            Say(web, new { type = "probe", address = " ", request = 1 });
            Say(web, new { type = "probe", address = "ftp://line1", request = 2 });
            await Ui.Until(() => Sent(web, "probe").Count == 2);
            Assert.Equal(new[] { "1 empty", "2 invalid" }, Probes(web));

            using (var server = new ProdDashServer("Line"))
            {
                Say(web, new { type = "probe", address = "127.0.0.1:" + server.Port, request = 3 });
                // A reachable address gets two replies, "checking" and then a final result, so the
                // count goes from 2 to 4.
                await Ui.Until(() => Sent(web, "probe").Count == 4);
                Assert.Equal(new[] { "1 empty", "2 invalid", "3 checking", "3 prodDash" }, Probes(web));
                // The reply gives the address with a scheme added and no trailing slash.
                Assert.Equal("http://127.0.0.1:" + server.Port, Sent(web, "probe")[3]["address"]);

                // An address that only sends the probe on to ProdDash isn't ProdDash itself.
                var listener = new HttpListener();
                var port = ProdDashServer.FreePort();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // The listener answers a single request with a redirect to the server's
                // api/modules and then closes that response.
                _ = listener.GetContextAsync().ContinueWith(t => { t.Result.Response.Redirect(server.Address + "api/modules"); t.Result.Response.Close(); });
                Say(web, new { type = "probe", address = "127.0.0.1:" + port, request = 4 });
                // Six replies means request 4 also got "checking" and a final result.
                await Ui.Until(() => Sent(web, "probe").Count == 6);
                listener.Close();
                Assert.Equal("4 other", Probes(web).Last());
            }
        });

        [Fact]
        public void RemoveAndMoveReachTheSettings() => WithForm(async web =>
        {
            foreach (var id in new[] { "a", "b", "c" })
                settings.AddOrUpdate(new Connection { Id = id, Name = id, Address = "http://" + id + ":24500/" });

            // The move takes c one place earlier, giving a, c, b, and removing a then leaves c, b.
            Say(web, new { type = "move", id = "c", delta = -1 });
            Say(web, new { type = "remove", id = "a" });
            await Ui.Until(() => settings.Connections.Count == 2);
            Assert.Equal(new[] { "c", "b" }, settings.Connections.Select(c => c.Id));
            // The page hears the new order through the state the change pushes.
            var shown = (object[])Sent(web, "state").Last()["connections"];
            Assert.Equal(new[] { "c", "b" }, shown.Cast<Dictionary<string, object>>().Select(c => c["id"]));
        });

        // Opens the settings window as ViewerForm does and says "ready" as the page would, then clears
        // the shared settings' connections before and after the body.
        static void WithForm(Func<WebView2, Task> body) => Ui.Run(async () =>
        {
            Clear();
            var form = new SettingsForm(await CoreWebView2Environment.CreateAsync());
            try
            {
                form.Show();
                var web = (WebView2)typeof(SettingsForm).GetField("web", BindingFlags.NonPublic | BindingFlags.Instance)
                                                        .GetValue(form);
                // CoreWebView2 stays null until the control finishes initializing, and Say needs
                // it.
                await Ui.Until(() => web.CoreWebView2 != null);
                WebBox.Say(web, "{\"type\":\"ready\"}");
                await body(web);
            }
            finally
            {
                // Closing in finally means a failing body still shuts the window before the
                // connections are cleared.
                form.Close();
                Clear();
            }
        });

        static void Clear()
        {
            // ToList copies the connections first because Remove changes the collection being
            // walked.
            foreach (var c in settings.Connections.ToList()) settings.Remove(c.Id);
        }

        static void Say(WebView2 web, object message) => WebBox.Say(web, json.Serialize(message));

        // The messages of one type that the form posted to the page, in order.
        static List<Dictionary<string, object>> Sent(WebView2 web, string type) =>
            WebBox.Posted(web).Select(j => (Dictionary<string, object>)json.DeserializeObject(j))
                              .Where(m => (string)m["type"] == type).ToList();

        static IEnumerable<string> Probes(WebView2 web) =>
            Sent(web, "probe").Select(m => $"{m["request"]} {m["result"]}");
    }
}
