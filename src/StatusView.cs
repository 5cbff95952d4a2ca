using System;
using System.Drawing;
using System.Windows.Forms;

namespace ProdDashViewer
{
    // What shows where a dashboard would be when there is none to show: no dashboards yet, or
    // a failure, with a button for what to do about it.
    internal sealed class StatusView : Control
    {
        private const TextFormatFlags Centred = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak
            | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        private readonly Button button = new Button { FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
        private readonly Font glyphFont, titleFont, detailFont, buttonFont;
        private string title = "", detail = "";
        private bool failure;
        private Rectangle glyphBounds, titleBounds, detailBounds;

        public event Action ButtonClicked;

        public StatusView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw, true);
            glyphFont = Theme.IconFont(this, 24f);
            titleFont = Theme.DisplayFont(this, 15f);
            detailFont = Theme.TextFont(this, 10.5f);
            buttonFont = Theme.TextFont(this, 10f);
            button.Font = buttonFont;
            button.FlatAppearance.BorderSize = 0;
            button.Click += (s, e) => ButtonClicked?.Invoke();
            Controls.Add(button);

            ApplyTheme();
            // The window doesn't pass theme changes on to this view, so it follows them itself.
            Theme.Changed += ApplyTheme;
        }

        public void ShowEmpty()
        {
            failure = false;
            title = "No dashboards yet";
            detail = "Add the address of a ProdDash installation to show its dashboards here.";
            button.Text = "Add a dashboard";
            button.Visible = true;
            Arrange();
        }

        public void ShowFailure(string title, string detail)
        {
            failure = true;
            this.title = title ?? "";
            this.detail = detail ?? "";
            button.Text = "Try again";
            // Trying again is the owner's to do, so the button shows only when it listens.
            button.Visible = ButtonClicked != null;
            Arrange();
        }

        private void ApplyTheme()
        {
            BackColor = Theme.Background;
            button.BackColor = Theme.Accent;
            button.ForeColor = Theme.OnAccent;
            button.FlatAppearance.MouseOverBackColor = Theme.Blend(Theme.Accent, Theme.Background, 0.1);
            button.FlatAppearance.MouseDownBackColor = Theme.Blend(Theme.Accent, Theme.Background, 0.2);
            Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Arrange();
        }

        // The button's Visible reads false while this view is hidden, so the column is stacked again
        // once it shows.
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) Arrange();
        }

        // Stacks the glyph, title, detail and button in a column centred in the view.
        private void Arrange()
        {
            int width = Math.Max(0, Math.Min(Width - 2 * Theme.Scale(this, 24), Theme.Scale(this, 480)));
            int gap = Theme.Scale(this, 12);
            int glyphHeight = failure ? glyphFont.Height : 0;
            int titleHeight = TextRenderer.MeasureText(title, titleFont, new Size(width, 0), Centred).Height;
            int detailHeight = TextRenderer.MeasureText(detail, detailFont, new Size(width, 0), Centred).Height;
            button.Size = new Size(TextRenderer.MeasureText(button.Text, button.Font).Width + Theme.Scale(this, 40), Theme.Scale(this, 32));

            int height = titleHeight + gap / 2 + detailHeight
                + (failure ? glyphHeight + gap : 0) + (button.Visible ? gap * 2 + button.Height : 0);
            int left = (Width - width) / 2, y = (Height - height) / 2;

            glyphBounds = new Rectangle(left, y, width, glyphHeight);
            if (failure) y += glyphHeight + gap;
            titleBounds = new Rectangle(left, y, width, titleHeight);
            y += titleHeight + gap / 2;
            detailBounds = new Rectangle(left, y, width, detailHeight);
            y += detailHeight + gap * 2;
            button.Location = new Point((Width - button.Width) / 2, y);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.Background);
            if (failure) TextRenderer.DrawText(g, Theme.GlyphWarning, glyphFont, glyphBounds, Theme.Caution, Centred);
            TextRenderer.DrawText(g, title, titleFont, titleBounds, Theme.Text, Centred);
            TextRenderer.DrawText(g, detail, detailFont, detailBounds, Theme.SecondaryText, Centred);
        }

        protected override void Dispose(bool disposing)
        {
            // The fonts go after the button they're set on.
            base.Dispose(disposing);
            if (disposing)
            {
                Theme.Changed -= ApplyTheme;
                glyphFont.Dispose();
                titleFont.Dispose();
                detailFont.Dispose();
                buttonFont.Dispose();
            }
        }
    }
}
