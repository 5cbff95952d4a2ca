using System;
using System.Windows.Forms;

namespace ProdDashViewer
{
    // SKELETON
    internal sealed class StatusView : Control
    {
        public event Action ButtonClicked;
        public void ShowEmpty() { }
        public void ShowFailure(string title, string detail) { }
    }
}
