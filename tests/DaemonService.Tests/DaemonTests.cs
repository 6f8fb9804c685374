/*
 * Runs the daemon's launcher as a child process in a fresh service folder and judges it only by
 * the files its services' commands leave, its console output and its exit code. Each installed
 * service's command is "touch" of its own lower-case name.
 */
using System.IO;
using Xunit;

namespace Pegasus.Backend.Services.DaemonService
{
    public class DaemonTests
    {
        /// <summary>
        /// Each call makes a new temp folder. Keeper is Automatic, Helper Manual and Retired
        /// Disabled. Missing is watched but not installed, and the first test still expects no
        /// output line with "failed".
        /// </summary>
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
            using (var daemon = new DaemonProcess(folder))
            {
                // Keeper comes last in the cycle, so the others have had their turn once it is started.
                Wait.Until(() => File.Exists(folder.PathOf("keeper")), "Keeper to be started");
                // Only an Automatic service is started; the Manual and Disabled ones leave no
                // file.
                Assert.False(File.Exists(folder.PathOf("helper")));
                Assert.False(File.Exists(folder.PathOf("retired")));

                // SIGINT must lead to a clean stop with exit code 0.
                Assert.Equal(0, daemon.Interrupt());
                Assert.Contains(daemon.Output, i => i.Contains("Daemon service stopped."));
                Assert.DoesNotContain(daemon.Output, i => i.Contains("failed"));
            }
        }

        [Fact]
        public void ExitsWhenServicesJsonCannotBeLoaded()
        {
            var folder = Folder();
            File.Delete(folder.PathOf("Services.json"));
            using (var daemon = new DaemonProcess(folder))
            {
                // Without Services.json the daemon exits by itself with code 1 instead of waiting
                // for a signal.
                Assert.Equal(1, daemon.Exit());
                Assert.Contains(daemon.Output, i => i.Contains("Start service watcher failed."));
            }
        }

        [Fact]
        public void SecondDaemonIsRefusedWhileOneRuns()
        {
            using (var first = new DaemonProcess(Folder()))
            {
                // Waiting for this line makes sure the first daemon holds its place before the
                // second one is launched.
                first.WaitForOutput("Daemon service started.");
                using (var second = new DaemonProcess(Folder()))
                {
                    Assert.Equal(1, second.Exit());
                    Assert.Contains(second.Output, i => i.Contains("is already running"));
                    // The text also matches "Daemon service started.", so the second daemon must
                    // be refused before it even tries to start.
                    Assert.DoesNotContain(second.Output, i => i.Contains("Daemon service start"));
                }
                // The refused second daemon leaves the first one able to stop cleanly.
                Assert.Equal(0, first.Interrupt());
            }
        }
    }
}
