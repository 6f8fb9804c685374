using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

// The daemon, its pipe name and the service-manager stand-in are one per machine: no two tests at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pegasus.Backend.Services.DaemonService
{
    /// <summary>
    /// A folder holding Services.json and the service-manager stand-in's file; the services' commands
    /// run in it, so a command such as "touch name" leaves a file that shows it was started.
    /// </summary>
    internal sealed class ServiceFolder
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ServiceFolder(string installed, string servicesJson)
        {
            Directory.CreateDirectory(Root);
            File.WriteAllText(PathOf("services.txt"), installed);
            File.WriteAllText(PathOf("Services.json"), servicesJson);
        }

        public string PathOf(string name) => Path.Combine(Root, name);

        /// <summary>Makes this folder the current one and its file the stand-in's, for code run in this process.</summary>
        public ServiceFolder Enter()
        {
            Environment.CurrentDirectory = Root;
            Environment.SetEnvironmentVariable("SCM_STANDIN_FILE", PathOf("services.txt"));
            return this;
        }
    }

    /// <summary>The daemon's launcher, run in a service folder, with its output kept.</summary>
    internal sealed class DaemonProcess : IDisposable
    {
        private readonly Process _process;
        private readonly ConcurrentQueue<string> _output = new ConcurrentQueue<string>();

        public DaemonProcess(ServiceFolder folder)
        {
            var launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pegasus.Backend.Services.DaemonService");
            var info = new ProcessStartInfo(launcher)
            {
                WorkingDirectory = folder.Root,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["SCM_STANDIN_FILE"] = folder.PathOf("services.txt");
            _process = Process.Start(info);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) _output.Enqueue(e.Data); };
            _process.BeginOutputReadLine();
        }

        public IEnumerable<string> Output => _output;

        public void WaitForOutput(string text) => Wait.Until(() => _output.Any(i => i.Contains(text)), text);

        /// <summary>Sends SIGINT, as Ctrl+C does, and returns the exit code.</summary>
        public int Interrupt()
        {
            Process.Start("kill", "-INT " + _process.Id).WaitForExit();
            return Exit();
        }

        public int Exit()
        {
            Assert.True(_process.WaitForExit(20000), "the daemon did not exit");
            // Without a timeout it also waits for the last of the output.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        /// <summary>Kills a daemon that a failed test left running, so it refuses no later one.</summary>
        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
        }
    }

    /// <summary>Collects what the code run in this process logs from now on.</summary>
    internal sealed class TestLog : ILogEventSink
    {
        private readonly ConcurrentQueue<LogEvent> _events = new ConcurrentQueue<LogEvent>();

        public static TestLog Start()
        {
            var log = new TestLog();
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(log).CreateLogger();
            return log;
        }

        public void Emit(LogEvent logEvent) => _events.Enqueue(logEvent);

        public IEnumerable<string> Messages(LogEventLevel level) =>
            _events.Where(i => i.Level == level).Select(i => i.RenderMessage());
    }

    internal static class Wait
    {
        public static void Until(Func<bool> condition, string what)
        {
            var deadline = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }
    }
}
