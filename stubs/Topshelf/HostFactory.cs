// Stand-in for the Topshelf service host, which no NuGet registry reachable here serves; built off
// Windows only (see README). It runs the service as a console program until Ctrl+C, SIGTERM or
// HostControl.Stop(). It installs no Windows service, so recovery settings and timeouts are only kept.
using System;
using System.Reflection;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        StartServiceFailed = 1,
        StopServiceFailed = 2
    }

    public interface HostControl
    {
        void Stop();
    }

    public interface HostSettings
    {
    }

    public interface ServiceControl
    {
        bool Start(HostControl hostControl);
        bool Stop(HostControl hostControl);
    }

    public static class HostFactory
    {
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            return host.Run();
        }
    }

    public class ServiceConfigurator
    {
        internal Action<HostControl> BeforeStart = _ => { }, AfterStart = _ => { }, BeforeStop = _ => { };

        public void BeforeStartingService(Action<HostControl> callback) => BeforeStart = callback;
        public void AfterStartingService(Action<HostControl> callback) => AfterStart = callback;
        public void BeforeStoppingService(Action<HostControl> callback) => BeforeStop = callback;
    }

    public class ServiceRecoveryConfigurator
    {
        public TimeSpan RestartDelay { get; private set; }
        public bool CrashOnly { get; private set; }
        public int ResetPeriodDays { get; private set; }

        public void RestartService(TimeSpan delay) => RestartDelay = delay;
        public void OnCrashOnly() => CrashOnly = true;
        public void SetResetPeriod(int days) => ResetPeriodDays = days;
    }

    public class HostConfigurator : HostControl, HostSettings
    {
        private readonly ManualResetEvent _stopRequested = new ManualResetEvent(false);
        private readonly ServiceConfigurator _hooks = new ServiceConfigurator();
        private Func<HostSettings, ServiceControl> _factory;
        private Action<Exception> _onException = _ => { };
        private string _serviceInfo;

        public TimeSpan StartTimeout { get; private set; }
        public TimeSpan StopTimeout { get; private set; }
        public ServiceRecoveryConfigurator Recovery { get; } = new ServiceRecoveryConfigurator();

        /// <summary>
        /// Topshelf takes the service's name, display name and description from these assembly
        /// attributes; this stub only joins the title and description into the line printed at
        /// start.
        /// </summary>
        public void UseAssemblyInfoForServiceInfo()
        {
            var assembly = Assembly.GetEntryAssembly();
            _serviceInfo = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title + ": " +
                           assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
        }

        public void Service<T>(Func<HostSettings, T> factory, Action<ServiceConfigurator> callback)
            where T : class, ServiceControl
        {
            _factory = factory;
            callback(_hooks);
        }

        public void SetStartTimeout(TimeSpan timeout) => StartTimeout = timeout;
        public void SetStopTimeout(TimeSpan timeout) => StopTimeout = timeout;
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(Recovery);
        public void OnException(Action<Exception> callback) => _onException = callback;

        public void Stop() => _stopRequested.Set();

        internal TopshelfExitCode Run()
        {
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            new Thread(() => { UnixSignal.WaitAny(signals); Stop(); }) { IsBackground = true }.Start();
            Console.WriteLine(_serviceInfo + " Running as a console program; Ctrl+C stops it.");

            var service = _factory(this);
            if (!Control(_hooks.BeforeStart, service.Start, _hooks.AfterStart))
            {
                return TopshelfExitCode.StartServiceFailed;
            }

            _stopRequested.WaitOne();
            return Control(_hooks.BeforeStop, service.Stop, _ => { }) ? TopshelfExitCode.Ok : TopshelfExitCode.StopServiceFailed;
        }

        private bool Control(Action<HostControl> before, Func<HostControl, bool> control, Action<HostControl> after)
        {
            try
            {
                before(this);
                if (!control(this))
                {
                    return false;
                }
                after(this);
                return true;
            }
            catch (Exception e)
            {
                _onException(e);
                return false;
            }
        }
    }
}
