using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace ProdDashViewer.Tests
{
    // Plays a page through the WebView2 stand-in's own box and list, as a person does.
    internal static class WebBox
    {
        // Types the JSON into the box and presses Enter there, which raises WebMessageReceived.
        public static void Say(WebView2 web, string json)
        {
            var box = web.Controls.OfType<TextBox>().Single();
            box.Text = json;
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
        }

        // What the viewer posted to the page, oldest first.
        public static List<string> Posted(WebView2 web)
            => web.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToList();
    }
}
