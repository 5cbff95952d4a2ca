using System;
using System.Drawing;
using System.Windows.Forms;

namespace ProdDashViewer
{
    // SKELETON
    internal sealed class PillWindow : Form
    {
        public void ShowAlert(ShellAlert alert, Rectangle screenArea) { }
        public void HideAlert() { }
    }
}
