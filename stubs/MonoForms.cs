// Off Windows only: Mono's Windows Forms has no Control.DeviceDpi, which Theme and ViewerForm read. Mono draws
// at 96 DPI whatever the screen, so that is what both forms of it give: c.DeviceDpi, and the bare DeviceDpi
// inside a form through the global using static.
global using static ProdDashViewer.MonoDpi;
using System.Windows.Forms;

namespace ProdDashViewer
{
    internal static class MonoDpi
    {
        public static int DeviceDpi => 96;

        extension(Control control)
        {
            public int DeviceDpi => 96;
        }
    }
}
