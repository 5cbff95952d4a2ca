/*
 * Holds Field, the reflection helper the other tests use to read a private instance field by name,
 * and ClearConnections, which empties the shared settings. Its one test opens ViewerForm with no
 * connections and, once the form's environment field is set, expects the empty status view, a
 * visible TitleBar and the default caption.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ProdDashViewer.Tests
{
    public sealed class StartTests
    {
        internal static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        internal static void ClearConnections()
        {
            foreach (var connection in ViewerSettings.Shared.Connections) ViewerSettings.Shared.Remove(connection.Id);
        }

        [Fact]
        public void WithNoConnectionsTheWindowOpensOnTheEmptyView() => Ui.Run(async () =>
        {
            ClearConnections();
            var form = new ViewerForm();
            try
            {
                form.Show();
                await Ui.Until(() => Field<object>(form, "environment") != null);

                var empty = Field<StatusView>(form, "empty");
                Assert.True(empty.Visible);
                Assert.Contains(form.Controls.Cast<Control>(), c => c is TitleBar && c.Visible);
                Assert.Equal("ProdDash Viewer", form.Text);
            }
            finally { Ui.Close(form); }
        });
    }
}
