using System.Threading.Tasks;
using Xunit;

namespace ProdDashViewer.Tests
{
    public sealed class StartTests
    {
        [Fact]
        public void HomeIsTheTestsOwn() =>
            Assert.Contains("obj", System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData));

        [Fact]
        public void UiRuns() => Ui.Run(async () => { await Task.Delay(50); Assert.NotNull(System.Threading.SynchronizationContext.Current); });
    }
}
