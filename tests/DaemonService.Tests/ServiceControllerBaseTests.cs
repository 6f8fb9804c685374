using System;
using System.IO;
using System.ServiceProcess;
using Serilog.Events;
using Xunit;

namespace Pegasus.Backend.Services.DaemonService
{
    public class ServiceControllerBaseTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder. Enter also
        /// makes the shell command write "flaky" into it.
        /// </summary>
        private readonly ServiceFolder _folder = new ServiceFolder(
            "Flaky Automatic sh -c \"echo try >> flaky\"\nSleeper Automatic sleep 3\n", "[]").Enter();

        private int Tries() => File.Exists(_folder.PathOf("flaky")) ? File.ReadAllLines(_folder.PathOf("flaky")).Length : 0;

        private static void WaitUntilStopped(string name) => Wait.Until(
            () => new ServiceController(name).Status == ServiceControllerStatus.Stopped, name + " to stop");

        [Fact]
        public void RetriesWithinTheWindowThenStaysInErrorState()
        {
            var log = TestLog.Start();
            var flaky = new ServiceControllerBase { ServiceName = "Flaky", NeedWatched = true, RetryUntil = 5 };

            flaky.Start();
            Wait.Until(() => Tries() == 1, "the first try");
            var firstTry = flaky.FirstRetryTime;
            WaitUntilStopped("Flaky");
            flaky.Start();
            Wait.Until(() => Tries() == 2, "the second try");
            // A second failed try keeps the window's first time.
            Assert.Equal(firstTry, flaky.FirstRetryTime);
            WaitUntilStopped("Flaky");

            // With the window's start pushed 75 minutes back, neither of the next two Start calls
            // runs the command again, so the count stays 2.
            flaky.FirstRetryTime = DateTime.Now.AddMinutes(-75);
            flaky.Start();
            flaky.Start();

            Assert.True(flaky.IsServiceError);
            Assert.Equal(2, Tries());
            Assert.Contains("Failed to start service Flaky in 75 minutes.", log.Messages(LogEventLevel.Error));
            Assert.Contains("Service Flaky is in error state. Please contact the service supporter.", log.Messages(LogEventLevel.Error));
        }

        [Fact]
        public void RunningServiceClearsTheRetryWindow()
        {
            var sleeper = new ServiceControllerBase { ServiceName = "Sleeper", NeedWatched = true, RetryUntil = 5 };

            sleeper.Start();
            Assert.NotNull(sleeper.FirstRetryTime);
            // Sleeper is still alive here, within its three seconds, so this call sees it Running.
            sleeper.Start();

            Assert.Null(sleeper.FirstRetryTime);
        }
    }
}
