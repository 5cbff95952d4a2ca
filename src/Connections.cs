using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace ProdDashViewer
{
    // One ProdDash set-up the viewer can show: a name and where its web page lives.
    //
    // Name is whatever was typed and may be empty; DisplayName is what the window
    // and the chooser show either way.
    internal sealed class Connection
    {
        public string Id      { get; set; }
        public string Name    { get; set; }
        public string Address { get; set; }

        // What Address was typed into, taken apart. Null when it can't be read as a
        // web address at all, and the window and the chooser then show Address as
        // typed rather than guess.
        [ScriptIgnore]
        public Uri Url => Addresses.Normalize(Address);

        // The name to show: the one chosen, else the host, else the address as typed.
        [ScriptIgnore]
        public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name.Trim() : Url?.Host ?? Address;

        // The address to show beside the name.
        [ScriptIgnore]
        public string DisplayAddress => Url != null ? Addresses.Display(Url) : Address;

        // A value rather than a shared reference, so a dialog can edit its own copy.
        public Connection Copy() => new Connection { Id = Id, Name = Name, Address = Address };
    }

    // Reading and showing addresses.
    //
    // An address typed with a scheme is used as it is; one typed without gets
    // http:// and, unless a port was written, the default port below.
    internal static class Addresses
    {
        public const int DefaultPort = 24500;

        public static Uri Normalize(string text)
        {
            var value = (text ?? "").Trim();
            // Null, empty or blank text yields null, never an exception.
            if (value.Length == 0) return null;

            var typed = value.Contains("://");
            if (!typed) value = "http://" + value;
            if (!Uri.TryCreate(value, UriKind.Absolute, out var url)) return null;
            // Any scheme other than http or https yields null, even when it parses.
            if (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps) return null;
            if (string.IsNullOrEmpty(url.Host)) return null;

            var builder = new UriBuilder(url);
            if (!typed && !PortTyped(value)) builder.Port = DefaultPort;

            // With nothing after the host, state the root explicitly so the same
            // address always comes out as the same string.
            if (string.IsNullOrEmpty(builder.Path)) builder.Path = "/";
            return builder.Uri;
        }

        // Whether the port was written into the address by hand. Uri can't answer
        // this once parsed, so the question goes back to the text. A ':' inside
        // the brackets of an IPv6 host doesn't count.
        private static bool PortTyped(string url)
        {
            var authority  = url.Substring(url.IndexOf("://", StringComparison.Ordinal) + 3);
            var end        = authority.IndexOfAny(new[] { '/', '?', '#' });
            var host       = end < 0 ? authority : authority.Substring(0, end);
            // Drops any "user:pass@" so a colon in the credentials isn't read as a port. With no
            // '@', LastIndexOf gives -1 and the whole host is kept.
            host           = host.Substring(host.LastIndexOf('@') + 1);
            // An IPv6 host's colons all sit before its closing bracket, so only a colon after the
            // last ']' is a port: "[::1]" gives false, "[::1]:8080" and "dash:80" give true (no
            // bracket counts as -1).
            return host.LastIndexOf(':') > host.LastIndexOf(']');
        }

        // Scheme, host and port, lower-cased, and nothing else.
        public static string Origin(Uri url) =>
            url.Scheme.ToLowerInvariant() + "://" + url.Host.ToLowerInvariant() + ":" + url.Port;

        // How an address is shown: the whole address, without the trailing slash
        // of a bare root.
        public static string Display(Uri url)
        {
            var text = url.AbsoluteUri;
            if (url.AbsolutePath == "/" && url.Query.Length == 0 && url.Fragment.Length == 0 && text.EndsWith("/"))
                text = text.Substring(0, text.Length - 1);
            return text;
        }

        // The same, minus the path: scheme and host, with the port when it isn't
        // the scheme's default.
        public static string OriginDisplay(Uri url) =>
            url.Scheme + "://" + url.Host + (url.IsDefaultPort ? "" : ":" + url.Port);

        // An address a person can read back: the host, with a port that isn't the default.
        public static string Place(Uri url) =>
            url != null ? url.Host + (url.IsDefaultPort ? "" : ":" + url.Port) : "that address";
    }

    // What a connection-level problem says: the page couldn't be loaded.
    //
    // Mapped to what a person can act on rather than echoed from the engine's own
    // code names or exception names.
    internal static class NetworkProblem
    {
        public static string Describe(CoreWebView2WebErrorStatus status, Uri url)
        {
            var place = Addresses.Place(url);
            switch (status)
            {
                case CoreWebView2WebErrorStatus.Unknown:
                case CoreWebView2WebErrorStatus.ConnectionAborted:
                // Grouped with a refused connection because the user's remedy is the same.
                case CoreWebView2WebErrorStatus.ConnectionReset:              // something answered and closed on us
                case CoreWebView2WebErrorStatus.CannotConnect:
                    return $"Nothing is answering at {place}. ProdDash may not be running there, or it may use another port.";

                case CoreWebView2WebErrorStatus.Disconnected:
                    return "This PC isn't connected to a network.";

                case CoreWebView2WebErrorStatus.HostNameNotResolved:
                    // With no parsed address, this falls back to "that address".
                    return $"{url?.Host ?? place} can't be found on the network.";

                case CoreWebView2WebErrorStatus.Timeout:
                    return $"{place} didn't answer in time.";

                case CoreWebView2WebErrorStatus.ServerUnreachable:
                    return $"{place} can't be reached from this PC's network.";

                case CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect:
                case CoreWebView2WebErrorStatus.CertificateExpired:
                case CoreWebView2WebErrorStatus.ClientCertificateContainsErrors:
                case CoreWebView2WebErrorStatus.CertificateRevoked:
                case CoreWebView2WebErrorStatus.CertificateIsInvalid:
                    return $"{place} offered a secure connection this PC doesn't trust.";

                case CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse:
                    return $"Something answers at {place}, but not the way a web server does.";

                default:
                    // The status name is shown only for cases not mapped above.
                    return $"{place} couldn't be opened ({status}).";
            }
        }

        // The same for a failed request made outside the WebView.
        public static string Describe(Exception error, Uri url)
        {
            var place = Addresses.Place(url);
            // Checked before the inner exception because a timeout carries no WebException.
            if (error is TaskCanceledException) return $"{place} didn't answer in time.";

            // The specific answer, read through the request exception's wrapper.
            if (error.InnerException is System.Net.WebException webError)
            {
                switch (webError.Status)
                {
                    case System.Net.WebExceptionStatus.ConnectFailure:       return $"Nothing is answering at {place}. ProdDash may not be running there, or it may use another port.";
                    case System.Net.WebExceptionStatus.NameResolutionFailure: return $"{url?.Host ?? place} can't be found on the network.";
                    case System.Net.WebExceptionStatus.Timeout:               return $"{place} didn't answer in time.";
                    case System.Net.WebExceptionStatus.TrustFailure:
                    case System.Net.WebExceptionStatus.SecureChannelFailure:  return $"{place} offered a secure connection this PC doesn't trust.";
                }
            }

            // For anything unmapped, the inner exception's message is usually the more specific
            // one.
            return (error.InnerException ?? error).Message;
        }
    }

    // What's actually answering at an address, asked without a page: a GET for
    // /api/modules counts as ProdDash only when it comes back 200 with a JSON
    // object holding "modules".
    internal static class Probe
    {
        /// <summary>
        /// One client for all probes, so every probe shares the 4-second timeout.
        /// </summary>
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(4) };

        public enum Answer { ProdDash, SomethingElse, NoAnswer }

        public static async Task<(Answer Answer, string Reason)> AskAsync(Uri url)
        {
            var request = new UriBuilder(url) { Path = "/api/modules", Query = "", Fragment = "" }.Uri;

            try
            {
                using (var response = await client.GetAsync(request))
                {
                    // Any status but 200, redirects included, is an answer from something else.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        return (Answer.SomethingElse, null);  // an answer, and not ours

                    var reply = await response.Content.ReadAsStringAsync();
                    // The length cap is lifted so a large module list isn't rejected for its size
                    // alone.
                    var modules = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(reply);
                    // Only a JSON object deserializes to a dictionary. An array, string or number
                    // holding "modules" still counts as SomethingElse.
                    var found = modules is System.Collections.Generic.Dictionary<string, object> d && d.ContainsKey("modules");
                    return (found ? Answer.ProdDash : Answer.SomethingElse, null);
                }
            }
            catch (TaskCanceledException error) { return (Answer.NoAnswer, NetworkProblem.Describe(error, url)); }  // the timeout
            catch (HttpRequestException error) { return (Answer.NoAnswer, NetworkProblem.Describe(error, url)); }
            catch (ArgumentException) { return (Answer.SomethingElse, null); }       // not a URL HttpClient will take, or not JSON
            catch (InvalidOperationException) { return (Answer.SomethingElse, null); }
        }
    }
}
