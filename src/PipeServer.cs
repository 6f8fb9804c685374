/*
 * Named-pipe server that serves one client per loop pass on a background task. Each pass creates a
 * pipe instance, waits for a connection, reads one length-prefixed string and hands it to the
 * processor on a separate task, then closes the instance. Stop cancels the token and then connects
 * to the server itself. That connection releases the blocked WaitForConnection, so the loop sees
 * the cancellation and exits.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Pegasus.Backend.Services.DaemonService
{
    public class PipeServer
    {
        #region Private fields

        private readonly string _name;
        /// <summary>
        /// Overwritten by the constructor. It is the maximum number of server instances that may
        /// exist at once for this pipe name.
        /// </summary>
        private readonly int _numThreads = 8;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private bool _isServerRunning;
        private Task _task;

        #endregion

        #region Constructors

        public PipeServer(string name, int numThreads)
        {
            _name = name;
            _numThreads = numThreads;
        }

        #endregion

        #region Public methods

        public void Run(Action<string> requestProcessor)
        {
            // A second Run while the loop is active is ignored, so each PipeServer drives at most
            // one loop.
            if (_isServerRunning)
            {
                Console.WriteLine("Server is running.");
                return;
            }

            _isServerRunning = true;
            _task = Task.Factory.StartNew(() =>
            {
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    
                    // A new instance for every connection; it is closed at the end of each pass.
                    var pipeServer = new NamedPipeServerStream(_name, PipeDirection.InOut, _numThreads);
                    string request;
                    // Waits with no timeout; only a client connection, including the one from
                    // ConnectToSelf, ends this wait.
                    pipeServer.WaitForConnection();

                    // Checked after the wait because Stop wakes the loop with an empty connection,
                    // which must not be read as a request.
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        pipeServer.Close();
                        return;
                    }

                    Console.WriteLine("Client connected.");
                    try
                    {
                        using (var ss = new StreamString(pipeServer))
                        {
                            request = ss.ReadString();

                        }

                        Console.WriteLine("Request received. Content " + request);

                        // Runs on its own task so a slow processor does not hold up accepting the
                        // next client; its exceptions are not observed here.
                        Task.Run(() => { requestProcessor(request); });
                    }
                    // Catch the IOException that is raised if the pipe is broken
                    // or disconnected.
                    catch (IOException e)
                    {
                        Console.WriteLine("ERROR: {0}", e.Message);
                    }
                    pipeServer.Close();
                }

                _isServerRunning = false;
            }, _cancellationTokenSource.Token);
        }

        public void Stop()
        {
            _cancellationTokenSource.Cancel(false);
            _isServerRunning = false;

            // Must come after Cancel, so that the loop woken by this connection sees the
            // cancellation and returns.
            ConnectToSelf();
        }

        #endregion

        #region Private methods

        private void ConnectToSelf()
        {
            var client = new NamedPipeClientStream(".", _name, PipeDirection.InOut, PipeOptions.None);
            client.Connect();
            client.Dispose();
        }

        #endregion
    }
}
