/*
 * Topshelf service body that runs the shared ServiceWatcher. Start hands watcher startup to a pool
 * thread and returns at once. Stop halts the watcher on the calling thread. A failure in either
 * method is logged, and a failed start also asks the host to stop.
 */
using System;
using System.Threading;
using Serilog;
using Topshelf;

namespace Pegasus.Backend.Services.DaemonService
{
    public class MainService: ServiceControl
    {
        #region Public methods

        public Boolean Start(HostControl hostControl)
        {
            // Start returns this value, usually before the work item has run, so the pool thread
            // reports a failed start through hostControl.Stop.
            Boolean started = true;

            #region In main thread
            // Do nothing
            #endregion
            #region In another thread
            // Start thread and return immediately
            ThreadPool.QueueUserWorkItem(x =>
            {
                try
                {
                    Log.Information("NanoDrop One Daemon service starting.");

                    // Launches the pipe server and the background watch task, then returns.
                    ServiceWatcher.Instance.Start();
                    
                    Log.Information("NanoDrop One Daemon service started.");
                }
                catch (Exception e)
                {
                    Log.Error("NanoDrop One Daemon service start failed. {@Exception}", e);
                    
                    // Stop host because service runs in exception
                    hostControl.Stop();
                    started = false;
                }
            });
            #endregion

            return started;
        }

        public Boolean Stop(HostControl hostControl)
        {
            Boolean stopped = true;

            #region in this thread
            try
            {
                // Stops the pipe server and cancels the watch loop on this thread, so any
                // exception becomes the false return value.
                ServiceWatcher.Instance.Stop();

                Log.Information("NanoDrop One Daemon service stopped.");
            }
            catch (Exception e)
            {
                Log.Error("NanoDrop One Daemon service stop failed. {@Exception}", e);
                stopped = false;
            }
            #endregion

            return stopped;
        }

        #endregion
    }
}
