using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ProdDashViewer
{
    /// <summary>
    /// The help window: the embedded help page, centred on its owner and kept in the current theme,
    /// like the settings window.
    /// </summary>
    internal sealed class HelpForm : Form
    {
        readonly CoreWebView2Environment environment;
        readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };

        public HelpForm(CoreWebView2Environment environment)
        {
            this.environment = environment;
            Text = "Help - ProdDash Viewer";
            Icon = App.Icon;
            // Sizes are scaled by hand through Theme.Scale, so WinForms mustn't scale them again.
            AutoScaleMode = AutoScaleMode.None;
            // Placed by CenterToParent in OnLoad.
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.Background;
            // The theme background keeps a white flash away before the page paints.
            web.DefaultBackgroundColor = Theme.Background;
            Controls.Add(web);
            // Removed in Dispose, so a closed window isn't kept alive by Theme.
            Theme.Changed += ThemeChanged;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.ApplyTo(this);
            // Once the handle exists DeviceDpi is the monitor's the window is on.
            Size = new Size(Theme.Scale(this, 560), Theme.Scale(this, 640));
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Centred on the owner, kept within its screen's working area.
            CenterToParent();
            // If WebView2 cannot start, the window stays open with only its background.
            try { await web.EnsureCoreWebView2Async(environment); }
            catch (Exception) { return; }

            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.ContextMenuRequested += (s, a) => SettingsForm.EditingMenuOnly(a.MenuItems);
            // Only the page's own load stays in this window; web links open outside.
            core.NavigationStarting += SettingsForm.OpenLinksOutside;
            web.NavigateToString(App.ResourceText("help.html"));
        }

        void ThemeChanged()
        {
            Theme.ApplyTo(this);
            BackColor = Theme.Background;
            web.DefaultBackgroundColor = Theme.Background;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Theme.Changed -= ThemeChanged;
                web.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
