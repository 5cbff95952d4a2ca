using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ProdDashViewer
{
    // SKELETON
    internal sealed class TitleBar : Control
    {
        public sealed class Tab
        {
            public string Id { get; set; }
            public string Title { get; set; }
            public string Address { get; set; }
            public bool Unreachable { get; set; }
            public Color? AlertDot { get; set; }
            public string AlertText { get; set; }
        }

        public event Action<string> TabClicked;
        public event Action<ShellControl, Rectangle> ControlClicked;
        public event Action MinimizeClicked, MaximizeClicked, CloseClicked, ExitFullScreenClicked, PinClicked, FadeFinished;

        public string Caption { get; set; }
        public bool Overlay { get; set; }
        public bool Pinned { get; set; }
        public bool Maximized { get; set; }
        public bool OverPage { get; set; }
        public bool Tucked { get; set; }
        public bool Active { get; set; }
        public int PreferredHeight => Theme.Scale(this, 40);
        public int TopEdgeHeight => Theme.Scale(this, 6);
        public bool Fading { get; private set; }
        public bool MaximizePressed { get; set; }

        public void SetTabs(List<Tab> tabs, string selectedId) { }
        public void SetShown(bool shown, bool animate = false) { }
        public void SetShell(ShellState shell, DashboardPage page, ShellColours colours) { }
        public int WindowHitTest(Point at) => Native.HTCAPTION;
        public void SetMaximizeHot(bool hot) { }
    }
}
