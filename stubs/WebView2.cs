// Stand-in for the WebView2 SDK and its Edge runtime, which Linux lacks: only the members the viewer
// calls, under the SDK's names. SKELETON: members declared, behaviour still to be written.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public sealed class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
        CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse,
        ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled,
        RedirectFailed, UnexpectedError, ValidAuthenticationCredentialsRequired, ValidProxyAuthenticationRequired,
    }

    public enum CoreWebView2ContextMenuItemKind { Command, CheckBox, Radio, Separator, Submenu }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited, UtilityProcessExited, SandboxHelperProcessExited, GpuProcessExited, PpapiPluginProcessExited, PpapiBrokerProcessExited, UnknownProcessExited }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2ContextMenuItem
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public CoreWebView2ContextMenuItemKind Kind { get; set; }
    }

    public sealed class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public string WebMessageAsJson { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool IsUserInitiated { get; set; }
        public ulong NavigationId { get; set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
        public int HttpStatusCode { get; set; }
        public ulong NavigationId { get; set; }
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
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool CanGoBack => false;
        public bool CanGoForward => false;
        public bool ContainsFullScreenElement => false;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<object> SourceChanged;
        // Only a browser raises these; declared so the viewer can listen.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;

        public void Navigate(string uri) { }
        public void NavigateToString(string html) { }
        public void GoBack() { }
        public void GoForward() { }
        public void Reload() { }
        public void PostWebMessageAsJson(string json) { }
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }

        public void NavigateToString(string html) => CoreWebView2?.NavigateToString(html);
    }
}
