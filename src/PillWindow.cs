using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ProdDashViewer
{
    // A page's alert while the bar is away in full screen: a small pill at the top centre with the
    // alert's dot and words. It never takes the focus or a click, so the page under it keeps both.
    internal sealed class PillWindow : Form
    {
        private const int FadeMilliseconds = 150;

        private readonly Font font;
        private readonly Timer fade = new Timer { Interval = 15 };
        private readonly Stopwatch fadeClock = new Stopwatch();
        private ShellAlert alert;
        // Fading draws each frame with per-pixel alpha (UpdateLayeredWindow); without animations
        // the window is painted as usual at full opacity. Chosen once per window handle, as a
        // layered window given a plain opacity can't take per-pixel frames any more.
        private bool animate;
        private double opacity, fadeFrom, fadeTo;

        public PillWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Surface;
            font = Theme.TextFont(this, 10f);
            fade.Tick += (s, e) => FadeStep();
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // Transparent and no-activate: clicks and the focus go to the window beneath.
                p.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE;
                return p;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            animate = Native.AnimationsEnabled();
            // A layered window shows nothing until told how; this one is then painted as usual.
            if (!animate) Native.SetOpacity(Handle, 255);
        }

        public void ShowAlert(ShellAlert alert, Rectangle screenArea)
        {
            this.alert = alert;
            int height = Theme.Scale(this, 32);
            // Measured as Draw writes it (GDI+), which runs wider than GDI's measure.
            float text;
            using (var bitmap = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bitmap))
                text = g.MeasureString(alert.Description ?? "", font).Width;
            int width = Math.Min(Theme.Scale(this, 44) + (int)Math.Ceiling(text),
                Math.Min(Theme.Scale(this, 560), screenArea.Width - Theme.Scale(this, 48)));
            var bounds = new Rectangle(screenArea.Left + (screenArea.Width - width) / 2, screenArea.Top + Theme.Scale(this, 12), width, height);
            if (bounds.Size != Size)
            {
                var old = Region;
                using (var path = Shape(new Rectangle(Point.Empty, bounds.Size))) Region = new Region(path);
                old?.Dispose();
            }
            Bounds = bounds;

            if (!Visible)
            {
                opacity = 0;
                Show();
            }
            Invalidate();
            if (!animate) return;
            Present();
            FadeTo(1);
        }

        public void HideAlert()
        {
            // Also before the window was ever shown: then there is nothing to hide.
            if (!Visible) return;
            if (animate) FadeTo(0);
            else Hide();
        }

        private void FadeTo(double target)
        {
            if (fadeTo == target && (fade.Enabled || opacity == target)) return;
            fadeFrom = opacity;
            fadeTo = target;
            fadeClock.Restart();
            fade.Start();
        }

        private void FadeStep()
        {
            double done = Math.Min(1, fadeClock.ElapsedMilliseconds / (double)FadeMilliseconds);
            opacity = fadeFrom + (fadeTo - fadeFrom) * done;
            Present();
            if (done < 1) return;
            fade.Stop();
            if (opacity == 0) Hide();
        }

        // Hands the frame at the current opacity to the layered window.
        private void Present()
        {
            using (var frame = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb))
            {
                using (var g = Graphics.FromImage(frame))
                {
                    g.Clear(Color.Transparent);
                    Draw(g, opacity);
                }
                Native.ShowLayered(Handle, frame, Location);
            }
        }

        protected override void OnPaint(PaintEventArgs e) => Draw(e.Graphics, 1);

        private void Draw(Graphics g, double opacity)
        {
            if (alert is null) return;
            int a = (int)Math.Round(255 * opacity);
            int pad = Theme.Scale(this, 14), size = Theme.Scale(this, 8);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Grey antialiasing: ClearType has no alpha to blend with on a see-through frame.
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (var path = Shape(new Rectangle(0, 0, Width - 1, Height - 1)))
            using (var fill = new SolidBrush(Color.FromArgb(a, Theme.Surface)))
            using (var border = new Pen(Color.FromArgb(a, Theme.Divider)))
            using (var dot = new SolidBrush(Color.FromArgb(a * alert.A.A / 255, alert.A)))
            using (var text = new SolidBrush(Color.FromArgb(a, Theme.Text)))
            using (var format = new StringFormat(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
                g.FillEllipse(dot, pad, (Height - size) / 2f, size, size);
                float x = pad + size + Theme.Scale(this, 8);
                g.DrawString(alert.Description ?? "", font, text, new RectangleF(x, 0, Width - x - pad, Height), format);
            }
        }

        // Round at both ends.
        private static GraphicsPath Shape(Rectangle r)
        {
            var path = new GraphicsPath();
            int d = r.Height;
            path.AddArc(r.Left, r.Top, d, d, 90, 180);
            path.AddArc(r.Right - d, r.Top, d, d, 270, 180);
            path.CloseFigure();
            return path;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                fade.Dispose();
                font.Dispose();
                Region?.Dispose();
            }
        }
    }
}
