using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ProdDashViewer
{
    // SKELETON
    internal sealed class HelpForm : Form
    {
        public HelpForm(CoreWebView2Environment environment) { }
    }
}
