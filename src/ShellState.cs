using System.Collections.Generic;
using System.Drawing;

namespace ProdDashViewer
{
    // What a dashboard page asks of the viewer's title bar, as its last "shell" message said.
    internal sealed class ShellState
    {
        public static readonly ShellState None = new ShellState();

        public IReadOnlyList<ShellControl> Controls { get; set; } = new ShellControl[0];
        // Null when the page has nothing to raise.
        public ShellAlert Alert { get; set; }
        public bool AnyMenuOpen { get; set; }
    }

    // A control the page puts in the bar; activating it is handed back to the page by Key.
    internal sealed class ShellControl
    {
        public string Key { get; set; }
        public string Text { get; set; }
    }

    // The page's alert: A is the colour of its dot.
    internal sealed class ShellAlert
    {
        public Color A { get; set; }
        public string Description { get; set; }
    }

    // The page's own colours for the bar over it.
    internal sealed class ShellColours
    {
        public Color Background { get; set; }
        public Color Text { get; set; }
        public bool Dark { get; set; }
    }
}
