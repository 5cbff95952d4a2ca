using System;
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
}
