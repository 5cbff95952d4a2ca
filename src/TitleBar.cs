/*
 * Draws a custom title bar and tells the window which of its points are caption, resize edge or
 * button. Arrange rebuilds the list of parts whenever size, tabs, shell, overlay or tucked state
 * change: caption buttons, pin and page controls from the right, then tabs from the left.
 * Painting, hit testing, hover and press tracking all read that list. Property setters go through
 * Change, which repaints only on a real change. SetShown fades the content with a timer and
 * stopwatch and raises FadeFinished when an animated fade ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ProdDashViewer
{
    // The window's own title bar, drawn here: the caption or the tabs, the page's controls, the
    // pin and the caption buttons. Dragging, resizing and the maximize button's snap layouts stay
    // Windows' own: WindowHitTest tells the window what each point is.
    internal sealed class TitleBar : Control
    {
        /// <summary>
        /// Id identifies a tab for selection, for TabClicked and for matching parts across
        /// rearranges; AlertText, when set, is added to the tooltip on a second line after the
        /// address.
        /// </summary>
        public sealed class Tab
        {
            public string Id { get; set; }
            public string Title { get; set; }
            public string Address { get; set; }
            public bool Unreachable { get; set; }
            /// <summary>
            /// When set, DrawTab draws a dot of this colour and TabWidth adds room for it.
            /// </summary>
            public Color? AlertDot { get; set; }
            public string AlertText { get; set; }
        }

        /// <summary>
        /// Tab and Control parts are told apart by Id; the button kinds have no Id, so Same matches
        /// them by kind alone.
        /// </summary>
        private enum Kind { Tab, Control, Pin, Minimize, Maximize, Close, ExitFullScreen }

        // Something in the bar that answers a click.
        private sealed class Part
        {
            public Kind Kind;
            public Rectangle Bounds;
            public Tab Tab;
            public ShellControl Control;
            public string Tip;

            /// <summary>
            /// Null for buttons, so a rebuilt button still compares equal to the old one held in
            /// hot.
            /// </summary>
            public string Id => Tab?.Id ?? Control?.Key;
        }

        // Widths at 96 DPI; Windows' own caption buttons are 46 wide.
        internal const int ButtonWidth = 46, PinWidth = 40;
        /// <summary>
        /// Length of a whole fade whatever distance is left: a fade starting at opacity 0.5 still
        /// takes 150 ms to reach 0.
        /// </summary>
        private const int FadeMilliseconds = 150;

        private readonly Font textFont, iconFont;
        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Ticks only while a fade runs, calling FadeStep every 15 ms.
        /// </summary>
        private readonly Timer fade = new Timer { Interval = 15 };
        private readonly Stopwatch fadeClock = new Stopwatch();

        private List<Tab> tabs = new List<Tab>();
        private string selectedId;
        private ShellState shell = ShellState.None;
        private ShellColours colours;
        private List<Part> parts = new List<Part>();
        /// <summary>
        /// Parts from an earlier Arrange may be held here, so they are compared with Same, not by
        /// reference.
        /// </summary>
        private Part hot, pressed;
        /// <summary>
        /// Set from outside through SetMaximizeHot and MaximizePressed, since points over the
        /// maximize button go to the window, not to the bar.
        /// </summary>
        private bool maximizeHot, maximizePressed;
        private string caption;
        private bool overlay, pinned, maximized, overPage, tucked, active = true;
        // How much of the content shows: 1 shown, 0 hidden, between while fading. A child window
        // can't be see-through over the page, so the content fades into the bar's background.
        private double opacity = 1, fadeFrom, fadeTo;

        public event Action<string> TabClicked;
        public event Action<ShellControl, Rectangle> ControlClicked;
        public event Action MinimizeClicked, MaximizeClicked, CloseClicked, ExitFullScreenClicked, PinClicked, FadeFinished;

        public TitleBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw, true);
            // Clicks on the bar leave the focus in the page.
            SetStyle(ControlStyles.Selectable, false);
            // The bar owns these fonts and disposes of them in Dispose.
            textFont = Theme.TextFont(this, 9f);
            iconFont = Theme.IconFont(this, 7.5f);
            fade.Tick += (s, e) => FadeStep();
        }

        /// <summary>
        /// Caption is drawn only while there are no tabs.
        /// </summary>
        public string Caption { get => caption; set => Change(ref caption, value); }
        public bool Pinned { get => pinned; set => Change(ref pinned, value); }
        public bool Maximized { get => maximized; set => Change(ref maximized, value); }
        public bool OverPage { get => overPage; set => Change(ref overPage, value); }
        public bool Active { get => active; set => Change(ref active, value); }
        // Full screen: exit full screen stands in for the caption buttons.
        public bool Overlay { get => overlay; set { Change(ref overlay, value); Arrange(); } }
        public bool Tucked { get => tucked; set { Change(ref tucked, value); Arrange(); } }

        public int PreferredHeight => Theme.Scale(this, 40);
        public int TopEdgeHeight => Theme.Scale(this, 5);
        /// <summary>
        /// True from an animated SetShown until FadeStep reaches the target or a non-animated
        /// SetShown stops it.
        /// </summary>
        public bool Fading { get; private set; }

        public bool MaximizePressed { get => maximizePressed; set => Change(ref maximizePressed, value); }

        public void SetMaximizeHot(bool hot) => Change(ref maximizeHot, hot);

        /// <summary>
        /// The list itself is kept, not copied; edits to it show only after the next Arrange.
        /// </summary>
        public void SetTabs(List<Tab> tabs, string selectedId)
        {
            this.tabs = tabs;
            this.selectedId = selectedId;
            Arrange();
            Invalidate();
        }

        // The page itself isn't needed here: its shell and colours are what the bar draws.
        public void SetShell(ShellState shell, DashboardPage page, ShellColours colours)
        {
            this.shell = shell;
            this.colours = colours;
            Arrange();
            Invalidate();
        }

        /// <summary>
        /// Animates only when asked, when the opacity differs from the target and system animations
        /// are on; otherwise it jumps at once. Fading out from 1: fadeFrom 1, fadeTo 0, and at 75
        /// ms opacity is 0.5.
        /// </summary>
        public void SetShown(bool shown, bool animate = false)
        {
            double target = shown ? 1 : 0;
            if (animate && opacity != target && Native.AnimationsEnabled())
            {
                // Starting from the present opacity lets a reversed fade turn back from where it
                // is.
                fadeFrom = opacity;
                fadeTo = target;
                fadeClock.Restart();
                Fading = true;
                fade.Start();
                return;
            }
            // An immediate change also cancels a running fade, whose FadeFinished is then never
            // raised.
            fade.Stop();
            Fading = false;
            opacity = target;
            Invalidate();
        }

        private void FadeStep()
        {
            // Clamped because the last tick may come after 150 ms have passed.
            double done = Math.Min(1, fadeClock.ElapsedMilliseconds / (double)FadeMilliseconds);
            opacity = fadeFrom + (fadeTo - fadeFrom) * done;
            Invalidate();
            if (done < 1) return;
            fade.Stop();
            Fading = false;
            FadeFinished?.Invoke();
        }

        /// <summary>
        /// Takes a point in the bar's own coordinates. At 96 DPI on an 800-wide bar, (790, 2) gives
        /// HTTOPRIGHT, since 790 &gt;= 800 - 16. Points on no part, such as the gaps between tabs,
        /// are caption; parts other than maximize are client.
        /// </summary>
        public int WindowHitTest(Point at)
        {
            // A maximized or full-screen window has no edge to resize by.
            if (!maximized && !overlay && at.Y < TopEdgeHeight)
            {
                int corner = Theme.Scale(this, 16);
                return at.X < corner ? Native.HTTOPLEFT : at.X >= Width - corner ? Native.HTTOPRIGHT : Native.HTTOP;
            }
            var part = PartAt(at);
            // When tucked there are no parts, so everything below the top edge is caption.
            return part is null ? Native.HTCAPTION : part.Kind == Kind.Maximize ? Native.HTMAXBUTTON : Native.HTCLIENT;
        }

        protected override void WndProc(ref Message m)
        {
            // Where the window has the say (caption, resize edge, maximize button) the bar steps aside
            // so Windows asks the window, which asks WindowHitTest. Only in the bar's own strip: over
            // the page, the page lies beneath and would take the hit instead.
            if (m.Msg == Native.WM_NCHITTEST && !overPage && !tucked && !overlay
                && WindowHitTest(PointToClient(Native.PointFromLParam(m.LParam))) != Native.HTCLIENT)
            {
                // HTTRANSPARENT sends the hit test on to the window beneath in the same thread.
                m.Result = (IntPtr)Native.HTTRANSPARENT;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Part bounds depend on Width and Height, so each resize rearranges.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Arrange();
        }

        // Lays out the parts from the right: the caption buttons, the pin, the page's controls;
        // the tabs take what's left from the left.
        private void Arrange()
        {
            // Built aside and swapped in whole, so PartAt never sees a half-built list.
            var list = new List<Part>();
            if (!tucked)
            {
                // right moves leftward as each part claims its width.
                int right = Width, height = Height;
                int inset = Theme.Scale(this, 4), gap = Theme.Scale(this, 2), pad = Theme.Scale(this, 12);

                void Button(Kind kind, int width, string tipText)
                {
                    right -= Theme.Scale(this, width);
                    list.Add(new Part { Kind = kind, Bounds = new Rectangle(right, 0, Theme.Scale(this, width), height), Tip = tipText });
                }

                // Each Button call takes from the right, so close ends up rightmost, then
                // maximize, then minimize.
                if (overlay) Button(Kind.ExitFullScreen, ButtonWidth, "Exit full screen (F11)");
                else
                {
                    Button(Kind.Close, ButtonWidth, "Close");
                    Button(Kind.Maximize, ButtonWidth, null);
                    Button(Kind.Minimize, ButtonWidth, "Minimize");
                }
                Button(Kind.Pin, PinWidth, null);

                right -= gap;
                // Reversed because widths are taken from the right: the first control ends up
                // leftmost.
                foreach (var control in shell.Controls.Reverse())
                {
                    // A label 60 wide gives a part 84 wide at 96 DPI (60 + 2 * 12).
                    int width = TextRenderer.MeasureText(control.Text ?? "", textFont).Width + 2 * pad;
                    right -= width;
                    list.Add(new Part { Kind = Kind.Control, Control = control, Bounds = new Rectangle(right, inset, width, height - 2 * inset) });
                    right -= gap;
                }

                if (tabs.Count > 0)
                {
                    int left = Theme.Scale(this, 6);
                    // Equal share per tab, keeping 24 free as caption to drag by. With right at
                    // 500 and 3 tabs at 96 DPI: (500 - 24 - 6) / 3 - 2 = 154, so each tab is
                    // min(its own width, 220, 154). Many tabs can make room 0.
                    int room = Math.Max(0, (right - Theme.Scale(this, 24) - left) / tabs.Count - gap);
                    foreach (var tab in tabs)
                    {
                        int width = Math.Min(Math.Min(TabWidth(tab), Theme.Scale(this, 220)), room);
                        var tipText = tab.AlertText is null ? tab.Address : tab.Address + "\n" + tab.AlertText;
                        list.Add(new Part { Kind = Kind.Tab, Tab = tab, Bounds = new Rectangle(left, inset, width, height - 2 * inset), Tip = tipText });
                        // The gap between tabs is caption, to drag the window by.
                        left += width + gap;
                    }
                }
            }
            parts = list;
            // The hover survives a rearrange when a part of the same kind and Id still exists;
            // otherwise it is cleared with its tooltip.
            if (hot != null && !parts.Any(p => Same(p, hot))) SetHot(null);
        }

        /// <summary>
        /// Must match DrawTab: 12 padding on each side, 20 for the warning glyph, 14 for the dot (8
        /// plus a 6 gap).
        /// </summary>
        private int TabWidth(Tab tab)
        {
            int width = 2 * Theme.Scale(this, 12) + TextRenderer.MeasureText(tab.Title ?? "", textFont).Width;
            if (tab.Unreachable) width += Theme.Scale(this, 20);
            if (tab.AlertDot != null) width += Theme.Scale(this, 14);
            return width;
        }

        /// <summary>
        /// Null where there is no part, which the hit test takes as caption.
        /// </summary>
        private Part PartAt(Point at) => parts.FirstOrDefault(p => p.Bounds.Contains(at));

        /// <summary>
        /// Null matches nothing, not even null, so SetHot checks the both-null case on its own.
        /// </summary>
        private static bool Same(Part a, Part b) => a != null && b != null && a.Kind == b.Kind && a.Id == b.Id;

        /// <summary>
        /// Changes the tooltip to the part's Tip; a null Tip or part clears it.
        /// </summary>
        private void SetHot(Part part)
        {
            if (Same(part, hot) || part is null && hot is null) return;
            hot = part;
            tip.SetToolTip(this, part?.Tip);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            SetHot(PartAt(e.Location));
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            SetHot(null);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button records a press; other buttons leave pressed as it was.
            if (e.Button != MouseButtons.Left) return;
            pressed = PartAt(e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // pressed is cleared for any button. Pressing on one tab and releasing on another
            // clicks neither.
            base.OnMouseUp(e);
            var part = pressed;
            pressed = null;
            Invalidate();
            // Like a button: only when press and release fall on the same part.
            if (e.Button != MouseButtons.Left || !Same(part, PartAt(e.Location))) return;
            switch (part.Kind)
            {
                case Kind.Tab: TabClicked?.Invoke(part.Tab.Id); break;
                // The bounds are in the bar's coordinates.
                case Kind.Control: ControlClicked?.Invoke(part.Control, part.Bounds); break;
                case Kind.Pin: PinClicked?.Invoke(); break;
                case Kind.Minimize: MinimizeClicked?.Invoke(); break;
                // On Windows the window takes the maximize button's clicks (HTMAXBUTTON); this is for
                // where the bar gets them itself.
                case Kind.Maximize: MaximizeClicked?.Invoke(); break;
                case Kind.Close: CloseClicked?.Invoke(); break;
                case Kind.ExitFullScreen: ExitFullScreenClicked?.Invoke(); break;
            }
        }

        // The page's colours when it gives them, so the bar reads as part of the page; else the theme's.
        private Color Back => colours?.Background ?? Theme.TitleBar;
        private Color Fore => colours?.Text ?? Theme.Text;
        /// <summary>
        /// With page colours, hover and press blend the text colour into the background by 8% and
        /// 5%.
        /// </summary>
        private Color Hover => colours is null ? Theme.CaptionHover : Theme.Blend(Back, Fore, 0.08);
        private Color Pressed => colours is null ? Theme.CaptionPressed : Theme.Blend(Back, Fore, 0.05);

        // Colours fade into the background with the content.
        private Color Faded(Color c) => Theme.Blend(Back, c, opacity);

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var back = Back;
            // The background is cleared even when tucked or fully faded, so the bar still shows
            // its colour.
            g.Clear(back);
            if (tucked || opacity <= 0) return;

            // In an inactive window the text goes halfway to the background; unselected tabs use
            // dim, 70% of the way to fore.
            var fore = active ? Fore : Theme.Blend(back, Fore, 0.5);
            var dim = Theme.Blend(back, fore, 0.7);
            const TextFormatFlags line = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            const TextFormatFlags centred = line | TextFormatFlags.HorizontalCenter;

            if (tabs.Count == 0)
            {
                int left = Theme.Scale(this, 12);
                // The caption runs from 12 in to 8 short of the leftmost part, or to the full
                // width when there are no parts.
                int right = parts.Count > 0 ? parts.Min(p => p.Bounds.Left) - Theme.Scale(this, 8) : Width;
                TextRenderer.DrawText(g, caption ?? "", textFont, new Rectangle(left, 0, Math.Max(0, right - left), Height), Faded(fore), line);
            }

            foreach (var part in parts)
            {
                // The maximize button's hover and press can come from the window's state as well
                // as the bar's.
                bool isHot = Same(part, hot) || part.Kind == Kind.Maximize && maximizeHot;
                // A part looks pressed only while the mouse is still over it, so dragging off
                // takes the pressed look away.
                bool isPressed = Same(part, pressed) && isHot || part.Kind == Kind.Maximize && maximizePressed;
                bool close = part.Kind == Kind.Close;
                bool selected = part.Kind == Kind.Tab && part.Id == selectedId;
                // Close uses the theme's own hover and press colours, not the page-blended ones.
                var fill = isPressed ? (close ? Theme.ClosePressed : Pressed)
                    : isHot || selected ? (close ? Theme.CloseHover : Hover)
                    : back;
                // Parts whose fill equals the background are not filled.
                if (fill != back)
                    using (var brush = new SolidBrush(Faded(fill))) g.FillRectangle(brush, part.Bounds);

                switch (part.Kind)
                {
                    case Kind.Tab: DrawTab(g, part, selected ? fore : dim, line); break;
                    case Kind.Control: TextRenderer.DrawText(g, part.Control.Text ?? "", textFont, part.Bounds, Faded(fore), centred); break;
                    default:
                        // The close glyph turns white over its hover or press fill.
                        var glyphColour = close && (isHot || isPressed) ? Color.White : fore;
                        TextRenderer.DrawText(g, Glyph(part.Kind), iconFont, part.Bounds, Faded(glyphColour), centred);
                        break;
                }
            }

            // Over the page a line keeps the bar apart from what's beneath.
            if (overPage || overlay)
                using (var pen = new Pen(Faded(colours is null ? Theme.Divider : Theme.Blend(back, Fore, 0.15))))
                    g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }

        /// <summary>
        /// Lays out as TabWidth measures: warning glyph at the left, dot at the right, title
        /// between.
        /// </summary>
        private void DrawTab(Graphics g, Part part, Color colour, TextFormatFlags line)
        {
            var tab = part.Tab;
            var bounds = part.Bounds;
            int x = bounds.Left + Theme.Scale(this, 12), right = bounds.Right - Theme.Scale(this, 12);

            if (tab.Unreachable)
            {
                int width = Theme.Scale(this, 14);
                TextRenderer.DrawText(g, Theme.GlyphWarning, iconFont, new Rectangle(x, bounds.Top, width, bounds.Height),
                    Faded(Theme.Caution), line | TextFormatFlags.HorizontalCenter);
                x += Theme.Scale(this, 20);
            }
            if (tab.AlertDot is Color dot)
            {
                int size = Theme.Scale(this, 8);
                // The dot is placed inward from the right padding, and the title stops 6 before
                // it.
                right -= size;
                using (var brush = new SolidBrush(Faded(dot)))
                {
                    // Antialiasing is reset after the dot so that later drawing on the same
                    // Graphics is unaffected.
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.FillEllipse(brush, right, bounds.Top + (bounds.Height - size) / 2, size, size);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
                }
                right -= Theme.Scale(this, 6);
            }
            // Width is floored at 0 because a narrow tab can leave right left of x; the title then
            // ends in an ellipsis.
            TextRenderer.DrawText(g, tab.Title ?? "", textFont, new Rectangle(x, bounds.Top, Math.Max(0, right - x), bounds.Height), Faded(colour), line);

            // The selected tab also carries the accent under its title.
            if (tab.Id == selectedId)
            {
                // The accent is 16 by 3, centred along the tab's bottom edge.
                int width = Theme.Scale(this, 16), thickness = Theme.Scale(this, 3);
                using (var brush = new SolidBrush(Faded(Theme.Accent)))
                    g.FillRectangle(brush, bounds.Left + (bounds.Width - width) / 2, bounds.Bottom - thickness, width, thickness);
            }
        }

        /// <summary>
        /// Tab and Control parts never reach here, as OnPaint draws them itself, so the default
        /// serves ExitFullScreen.
        /// </summary>
        private string Glyph(Kind kind)
        {
            switch (kind)
            {
                case Kind.Pin: return pinned ? Theme.GlyphPinFilled : Theme.GlyphPin;
                case Kind.Minimize: return Theme.GlyphMinimize;
                case Kind.Maximize: return maximized ? Theme.GlyphRestore : Theme.GlyphMaximize;
                case Kind.Close: return Theme.GlyphClose;
                default: return Theme.GlyphExitFullScreen;
            }
        }

        /// <summary>
        /// Equals copes with nulls. This repaints only; callers whose change affects layout call
        /// Arrange themselves.
        /// </summary>
        private void Change<T>(ref T field, T value)
        {
            if (Equals(field, value)) return;
            field = value;
            Invalidate();
        }

        /// <summary>
        /// The fonts, timer and tooltip are released only on an explicit dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                fade.Dispose();
                tip.Dispose();
                textFont.Dispose();
                iconFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
