/*
 * Entry point that logs to the console at debug level and exits with code 1 when another process
 * with the daemon's name exists. Otherwise it hosts MainService through Topshelf, with five-minute
 * start and stop timeouts and service recovery that restarts after 30 seconds. The Topshelf exit
 * code becomes the process exit code.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Serilog;
using Topshelf;

namespace Pegasus.Backend.Services.DaemonService
{
    class Program
    {
        #region Entry point

        private const string DaemonName = "Pegasus.Backend.Services.DaemonService";
        static int Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();

            if (IsDaemonRunning())
            {
                Log.Error("Another " + DaemonName + " is already running; this one exits.");
                // A nonzero exit code tells the caller that this instance did not start.
                return 1;
            }

            return (int) HostFactory.Run(x =>
            {
                x.UseAssemblyInfoForServiceInfo();
                x.Service<MainService>(settings => new MainService(),
                    s =>
                    {
                        s.BeforeStartingService(_ => { Log.Information("Before start"); });
                        s.AfterStartingService(_ => { Log.Information("After start"); });
                        s.BeforeStoppingService(_ => { Log.Information("Before Stop"); });
                    });

                x.SetStartTimeout(TimeSpan.FromMinutes(5));
                x.SetStopTimeout(TimeSpan.FromMinutes(5));

                x.EnableServiceRecovery(r =>
                {
                    r.RestartService(TimeSpan.FromSeconds(30));
                    r.OnCrashOnly();
                    // The recovery failure count resets after this many days.
                    r.SetResetPeriod(2);

                });

                x.OnException(e =>
                {
                    // Exceptions Topshelf reports are logged here; they do not change the exit
                    // code.
                    Log.Error(e, "Something went wrong. " + e.Message);
                });
            });
        }

        #endregion

        #region Private methods

        private static bool IsDaemonRunning()
        {
            // Processes are matched by the daemon name, and the current process is excluded so the
            // check does not find itself.
            return Process.GetProcessesByName(Program.DaemonName).Any(i => i.Id != Process.GetCurrentProcess().Id);
        }

        #endregion
    }
}
