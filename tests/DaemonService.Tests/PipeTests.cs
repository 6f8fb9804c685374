using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog.Events;
using Xunit;

namespace Pegasus.Backend.Services.DaemonService
{
    public class PipeTests
    {
        /// <summary>
        /// Under Mono, PipeServer drops a connection made while it still handles the one before, so
        /// requests are spaced as a person's would be.
        /// </summary>
        private static void Send(string request)
        {
            var client = new PipeClient();
            client.Connect("DaemonPipeServer");
            client.Send(request);
            Thread.Sleep(500);
        }

        // PipeClient waits for the server without end, so a missing server fails by the timeout.
        [Fact(Timeout = 60000)]
        public async Task RegistersAndUnregistersServicesSentThroughThePipe()
        {
            var log = TestLog.Start();
            var folder = new ServiceFolder("Alpha Automatic touch alpha\n", "[]").Enter();
            await Task.Run(() =>
            {
                ServiceWatcher.Instance.Start();

                foreach (var ignored in new[] { "", "NoDot", "Unknown.stop" })
                {
                    Send(ignored);
                }
                Send("Alpha.start");
                Wait.Until(() => log.Messages(LogEventLevel.Information).Contains("Service Alpha is registered."), "Alpha to be registered");
                Send("Alpha.start");
                // The next cycle starts the registered service.
                Wait.Until(() => File.Exists(folder.PathOf("alpha")), "Alpha to be started");
                Send("Alpha.stop");
                Wait.Until(() => log.Messages(LogEventLevel.Information).Contains("Service Alpha is un-registered."), "Alpha to be un-registered");

                ServiceWatcher.Instance.Stop();
            });

            Assert.Single(log.Messages(LogEventLevel.Information), i => i.EndsWith(" is registered."));
            Assert.Empty(log.Messages(LogEventLevel.Error));
        }

        /// <summary>Hands out at most three bytes a read, as a pipe may deliver a message in chunks.</summary>
        private sealed class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] buffer) : base(buffer) { }

            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 3));
        }

        [Fact]
        public void StreamStringFramesWithBigEndianLengthOfUtf16BytesAndReadsThemInChunks()
        {
            var message = new string('\u00e9', 200);
            var stream = new MemoryStream();

            new StreamString(stream).WriteString(message);

            Assert.Equal(new byte[] { 1, 144 }, stream.ToArray().Take(2));
            Assert.Equal(message, new StreamString(new TrickleStream(stream.ToArray())).ReadString());
        }
    }
}
