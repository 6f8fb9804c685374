// Stand-in for the Windows service control manager (System.ServiceProcess), which Mono does not
// implement off Windows; built off Windows only (see README). The installed services are the lines of
// the text file named by SCM_STANDIN_FILE, "name start-mode command line". Start() runs the command
// line, and a service is Running while the process started for its name lives.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public enum ServiceStartMode
    {
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public class ServiceController : IDisposable
    {
        private static readonly Dictionary<string, Process> Started = new Dictionary<string, Process>();

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                Installed();
                lock (Started)
                {
                    return Started.TryGetValue(ServiceName, out var p) && !p.HasExited
                        ? ServiceControllerStatus.Running
                        : ServiceControllerStatus.Stopped;
                }
            }
        }

        public ServiceStartMode StartType => (ServiceStartMode) Enum.Parse(typeof(ServiceStartMode), Installed()[1]);

        public void Start()
        {
            var service = Installed();
            var command = new ProcessStartInfo(service[2], service.Length > 3 ? service[3] : "") { UseShellExecute = false };
            lock (Started)
            {
                Started[ServiceName] = Process.Start(command);
            }
        }

        /// <summary>Holds no handle, so there is nothing to release.</summary>
        public void Dispose()
        {
        }

        public static ServiceController[] GetServices()
        {
            return Read().Select(i => new ServiceController(i[0])).ToArray();
        }

        private string[] Installed()
        {
            return Read().FirstOrDefault(i => i[0] == ServiceName) ??
                   throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
        }

        private static IEnumerable<string[]> Read()
        {
            var file = Environment.GetEnvironmentVariable("SCM_STANDIN_FILE") ??
                       throw new InvalidOperationException("SCM_STANDIN_FILE names no file of installed services.");
            return File.ReadAllLines(file).Where(i => i.Trim() != "")
                .Select(i => i.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
