using System.IO;
using System.Linq;
using Xunit;

namespace Pegasus.Backend.Services.DaemonService
{
    public class DaemonTests
    {
        private static ServiceFolder Folder() => new ServiceFolder(
            "Keeper Automatic touch keeper\nHelper Manual touch helper\nRetired Disabled touch retired\n",
            @"[
                { ""ServiceName"": ""Helper"", ""NeedWatched"": true, ""Priority"": 1, ""RetryUntil"": 5 },
                { ""ServiceName"": ""Retired"", ""NeedWatched"": true, ""Priority"": 2, ""RetryUntil"": 5 },
                { ""ServiceName"": ""Missing"", ""NeedWatched"": true, ""Priority"": 3, ""RetryUntil"": 5 },
                { ""ServiceName"": ""Keeper"", ""NeedWatched"": true, ""Priority"": 4, ""RetryUntil"": 5 }
            ]");

        [Fact]
        public void StartsStoppedAutomaticServicesOnlyAndStopsOnCtrlC()
        {
            var folder = Folder();
            var daemon = new DaemonProcess(folder);

            // Keeper comes last in the cycle, so the others have had their turn once it is started.
            Wait.Until(() => File.Exists(folder.PathOf("keeper")), "Keeper to be started");
            Assert.False(File.Exists(folder.PathOf("helper")));
            Assert.False(File.Exists(folder.PathOf("retired")));

            Assert.Equal(0, daemon.Interrupt());
            Assert.Contains(daemon.Output, i => i.Contains("Daemon service stopped."));
        }
    }
}
