/*
 * Singleton watcher that keeps a prioritized list of Windows services running and lets other
 * processes add or remove entries over a named pipe. Start launches the pipe server and then a
 * background task. That task loads Services.json and drops flagged entries whose service is not
 * installed or does not start automatically. Every 10 seconds it calls Start on each controller in
 * Priority order. Pipe requests of the form name.start or name.stop register a
 * CommonServiceController or remove the named entry. _lockObj guards the list, and a reset event
 * lets early requests wait for it to load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;

namespace Pegasus.Backend.Services.DaemonService
{
    internal class ServiceWatcher
    {
        #region Private fields

        /// <summary>
        /// The constructor is private, so every caller goes through this one shared instance.
        /// </summary>
        public static readonly ServiceWatcher Instance = new ServiceWatcher();
        private PipeServer _pipeServer;
        /// <summary>
        /// Null until LoadServiceList runs on the watch task.
        /// </summary>
        private List<ServiceControllerBase> _serviceControllers;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private const string PipeServerName = "DaemonPipeServer";
        private readonly object _lockObj = new object();
        /// <summary>
        /// Set once the list has loaded and never reset, so later waits return at once.
        /// </summary>
        private readonly ManualResetEvent _manualResetEvent = new ManualResetEvent(false);

        #endregion

        #region Constructors

        private ServiceWatcher()
        {
        }

        #endregion

        #region Public methods

        public void AddService(ServiceControllerBase service)
        {
            lock (_lockObj)
            {
                // A duplicate name is ignored, so the first controller registered under a name
                // stays.
                if (_serviceControllers.Any(i => i.ServiceName == service.ServiceName))
                {
                    return;
                }
                Log.Debug("Add service " + service.ServiceName + " to watching list.");

                _serviceControllers.Add(service);
            }
        }

        public void RemoveService(ServiceControllerBase service)
        {
            lock (_lockObj)
            {
                if (_serviceControllers.All(i => i.ServiceName != service.ServiceName))
                {
                    return;
                }
                Log.Debug("Remove service " + service.ServiceName + " from watching list.");

                // List.Remove matches by reference because ServiceControllerBase does not override
                // Equals, so the name check above only guards the log line.
                _serviceControllers.Remove(service);
            }
        }

        public void RemoveService(string serviceName)
        {
            lock (_lockObj)
            {
                // First throws when no entry has this name, so callers check HasService
                // beforehand.
                var s = _serviceControllers?.First(i => i.ServiceName == serviceName);
                Log.Information("Service " + serviceName + " is un-registered.");

                // Re-enters _lockObj on the same thread, which Monitor allows.
                RemoveService(s);
            }
        }

        public void Start()
        {
            Log.Information("Service Watcher is starting.");
            // One server instance means pipe clients are served one at a time.
            _pipeServer = new PipeServer(PipeServerName, 1);
            _pipeServer.Run(ProcessRequest);
            // Returns at once; loading and watching run on a background task.
            GuardServices();

            Log.Information("Service Watcher is started.");
        }


        public void Stop()
        {
            // Stops request intake, then cancels the token, which also ends the watch loop's
            // pending delay.
            _pipeServer?.Stop();
            _cancellationTokenSource.Cancel(false);
        }

        #endregion

        #region Private methods

        private void ProcessRequest(string request)
        {
            if (string.IsNullOrEmpty(request))
            {
                return;
            }

            // Example: "MySvc.Start" gives the name "MySvc" and the command "start". Only the text
            // before the first dot is the name, and only the next segment is the command.
            var s = request.Split('.');
            if (s.Length < 2)
            {
                return;
            }

            var serviceName = s[0];
            var cmd = s[1].ToLower();

            if (_serviceControllers == null)
            {
                // Waits up to 30 seconds for LoadServiceList to signal; it returns early once the
                // event is set.
                _manualResetEvent.WaitOne(30 * 1000);
            }

            // The command was lowered above, so matching is case-insensitive; any other command is
            // ignored.
            switch (cmd)
            {
                case "start":
                    // A name already listed, from the file or an earlier request, is left
                    // unchanged.
                    if (HasService(serviceName))
                    {
                        return;
                    }

                    Log.Information("Service " + serviceName + " is registered.");
                    // A new controller has Priority 0 and RetryUntil 0, so it sorts first. If the
                    // service is still stopped on the cycle after the first attempt, it is flagged
                    // as in error.
                    AddService(new CommonServiceController
                    {
                        ServiceName = serviceName
                    });
                    break;
                case "stop":
                    if (!HasService(serviceName))
                    {
                        return;
                    }

                    // HasService and this removal take the lock separately.
                    RemoveService(serviceName);
                    
                    break;
            }
        }

        private void GuardServices()
        {
            // The whole loop runs in one task; any exception, including load failure, ends the
            // process, so the host sees the failure and service recovery can start it again.
            Task.Run(async () =>
            {
                try
                {
                    // Runs once per Start; a missing or malformed file ends the process through
                    // the catch below.
                    LoadServiceList();
                    while (!_cancellationTokenSource.IsCancellationRequested)
                    {
                        lock (_lockObj)
                        {
                            // Ascending sort, so lower Priority values start first. The whole pass
                            // holds the lock, so pipe requests wait until it ends.
                            _serviceControllers.OrderBy(i => i.Priority).ToList().ForEach(i => i.Start());
                        }

                        // The token lets Stop end the 10-second pause at once by raising
                        // TaskCanceledException.
                        await Task.Delay(10 * 1000, _cancellationTokenSource.Token);
                    }
                }
                catch (TaskCanceledException)
                {
                    // Stop cancels the delay: watching ends, and that is no failure.
                }
                // Nor is what ends a cycle after Stop, such as the runtime aborting this thread
                // as the process exits.
                catch (Exception e) when (!_cancellationTokenSource.IsCancellationRequested)
                {
                    Log.Error("Start service watcher failed. " + e.Message);
                    Environment.Exit(1);
                }
            }, _cancellationTokenSource.Token);
        }

        private bool HasService(string serviceName)
        {
            lock (_lockObj)
            {
                // Requires the loaded list; Any on a null list throws.
                return _serviceControllers.Any(i => i.ServiceName == serviceName);
            }
        }

        private void LoadServiceList()
        {
            lock (_lockObj)
            {
                // Resolved against the process's current directory.
                var json = File.ReadAllText(Path.Combine(Environment.CurrentDirectory, "Services.json"));
                _serviceControllers = JsonConvert.DeserializeObject<List<ServiceControllerBase>>(json);
                // A JSON document of null deserializes to null, which becomes an empty list.
                _serviceControllers = _serviceControllers ?? new List<ServiceControllerBase>();

                // Snapshot of the installed services, taken once per load.
                var scs = ServiceController.GetServices();
                var ctlsToBeDeleted = new List<ServiceControllerBase>();
                // Only entries flagged NeedWatched are checked, and entries without the flag stay
                // in the list. ToList copies the matches, and removals wait in ctlsToBeDeleted
                // until this pass ends.
                _serviceControllers.Where(i => i.NeedWatched).ToList().ForEach(i =>
                {
                    // NeedWatched is rewritten: first to whether the service is installed, then to
                    // whether it starts automatically.
                    i.NeedWatched = scs.Any(sc => sc.ServiceName == i.ServiceName);

                    if (!i.NeedWatched)
                    {
                        Log.Debug($"Service {i.ServiceName} is not installed.");
                    }
                    else
                    {
                        var s = scs.First(sc => sc.ServiceName == i.ServiceName);
                        i.NeedWatched = s.StartType != ServiceStartMode.Disabled &&
                                        s.StartType != ServiceStartMode.Manual;
                        if (!i.NeedWatched)
                        {
                            Log.Debug($"Service {i.ServiceName} is not Automatically started.");
                        }
                    }

                    if (!i.NeedWatched)
                    {
                        ctlsToBeDeleted.Add(i);
                    }

                });

                ctlsToBeDeleted.ForEach(i => { _serviceControllers.Remove(i); });

                // Releases any ProcessRequest waiting for the list.
                _manualResetEvent.Set();
            }
        }

        #endregion
    }
}
