using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Windows Forms wants one thread for all its windows: every test runs there, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProdDashViewer.Tests
{
    internal static class Ui
    {
        private static readonly Control marshal = Start();

        private static Control Start()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        }

        // Runs the body on the window thread, with its message loop turning meanwhile, as the program does.
        public static void Run(Func<Task> body, int seconds = 30)
        {
            var done = new TaskCompletionSource<bool>();
            marshal.BeginInvoke(new Action(async () =>
            {
                try { await body(); done.SetResult(true); }
                catch (Exception ex) { done.SetException(ex); }
            }));
            if (!done.Task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("the test didn't finish in time");
        }

        // The program has one viewer for its whole run, which never lets go of the settings' and the
        // theme's events; the tests make many, so each one closed is taken off them too.
        public static void Close(ViewerForm form)
        {
            form.Close();
            form.Dispose();
            foreach (var (owner, name) in new[] { ((object)ViewerSettings.Shared, "ConnectionsChanged"), (ViewerSettings.Shared, "GeneralChanged"), (typeof(Theme), "Changed") })
            {
                var instance = owner is Type ? null : owner;
                var field = (owner as Type ?? owner.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
                foreach (var handler in ((Delegate)field.GetValue(instance))?.GetInvocationList() ?? new Delegate[0])
                    if (handler.Target == form) field.SetValue(instance, Delegate.Remove((Delegate)field.GetValue(instance), handler));
            }
        }

        // Lets the loop run until the condition holds.
        public static async Task Until(Func<bool> condition, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("the condition never held");
                await Task.Delay(20);
            }
        }
    }

    // The ProdDash stand-in (stubs/proddash.py) on a free port of this machine, for as long as the test holds it.
    internal sealed class ProdDashServer : IDisposable
    {
        private readonly Process process;

        public int Port { get; }
        public string Address => "http://127.0.0.1:" + Port + "/";

        public ProdDashServer(params string[] names) : this(FreePort(), names) { }

        public ProdDashServer(int port, params string[] names)
        {
            Port = port;
            var folder = Path.GetDirectoryName(typeof(ProdDashServer).Assembly.Location);
            while (!File.Exists(Path.Combine(folder, "stubs", "proddash.py"))) folder = Path.GetDirectoryName(folder);
            process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(folder, "stubs", "proddash.py")}\" {Port} {string.Join(" ", names)}") { UseShellExecute = false });

            // Ready once it takes a connection.
            for (var tries = 0; ; tries++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(50); }
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }
}
