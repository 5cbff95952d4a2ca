// SKELETON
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
