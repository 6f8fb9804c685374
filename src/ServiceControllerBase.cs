/*
 * Keeps one Windows service running. Each Start call reads the service's status and start type,
 * and starts it when it is stopped and set to start automatically. It records when the attempts
 * began. If the service is still stopped RetryUntil minutes after the first attempt, the object is
 * flagged as in error and later calls only log. Stop does nothing.
 */
using System;
using System.ServiceProcess;
using Serilog;

namespace Pegasus.Backend.Services.DaemonService
{
    internal class ServiceControllerBase : IServiceController
    {
        #region Properties

        public string ServiceName { get; set; }
        public bool NeedWatched { get; set; }
        public int Priority { get; set; }
        public int ServiceType { get; set; }
        /// <summary>
        /// Set by the first start attempt and cleared once the service is seen Running or
        /// StartPending; it marks the start of the retry window.
        /// </summary>
        public DateTime? FirstRetryTime { get; set; }
        /// <summary>
        /// Length of the retry window, in minutes.
        /// </summary>
        public int RetryUntil { get; set; }
        /// <summary>
        /// Once true, every later Start logs and returns before touching the service.
        /// </summary>
        public bool IsServiceError { get; set; }

        #endregion

        #region Public methods

        public virtual void Start()
        {
            try
            {
                if (IsServiceError)
                {
                    Log.Error("Service " + ServiceName + " is in error state. Please contact the service supporter.");
                    return;
                }

                using (var sc = new ServiceController(ServiceName))
                {
                    // A running or starting service ends the retry window.
                    if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
                    {
                        Log.Debug($"Service {ServiceName} is already in {sc.Status}");
                        FirstRetryTime = null;
                        IsServiceError = false;
                        return;
                    }

                    // Disabled and manual services are never started here, whatever the retry
                    // state.
                    if (sc.StartType == ServiceStartMode.Disabled || sc.StartType == ServiceStartMode.Manual)
                    {
                        Log.Debug($"The start type of service {ServiceName} is {sc.StartType}. Service {ServiceName} will not be started.");
                        return;
                    }

                    if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending)
                    {
                        // Example: first attempt at 10:00 with RetryUntil 5; a call at 10:06 that
                        // still sees Stopped finds 10:05 < 10:06, logs 6 minutes and sets the
                        // error flag.
                        if (FirstRetryTime.HasValue && FirstRetryTime.Value.AddMinutes(RetryUntil) < DateTime.Now)
                        {
                            var t = DateTime.Now.Subtract(FirstRetryTime.Value);
                            Log.Error($"Failed to start service {ServiceName} in {(int) t.TotalMinutes} minutes.");
                            IsServiceError = true;
                            return;
                        }

                        Log.Debug($"Service {ServiceName} is in {sc.Status} status. Trying to start service {ServiceName}...");
                        sc.Start();
                        // Keeps the earliest attempt time, so repeated tries do not extend the
                        // window.
                        FirstRetryTime = FirstRetryTime ?? DateTime.Now;
                    }
                }
            }
            catch (Exception e)
            {
                // Any error, such as a service name that is not installed, is logged and
                // swallowed, so one service cannot break the caller's loop.
                Log.Error("Start service " + ServiceName + " failed. Please contact your service supporter. " + e.Message);
            }
        }

        public virtual void Stop()
        {
            
        }

        #endregion

    }
}
