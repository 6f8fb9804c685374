/*
 * Client side of the named pipe: it connects to a pipe on the local machine, then sends one
 * length-prefixed string and closes the connection.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;

namespace Pegasus.Backend.Services.DaemonService
{
    public class PipeClient
    {
        private NamedPipeClientStream _pipeClient;

        public void Connect(string pipeName)
        {
            _pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None);
            Console.WriteLine("Connecting to server...\n");
            // Blocks with no timeout until a server instance accepts.
            _pipeClient.Connect();
        }

        public void Send(string data)
        {
            var ss = new StreamString(_pipeClient);
            ss.WriteString(data);
            // The stream is closed after one message, so each Send needs a fresh Connect before
            // it.
            _pipeClient.Close();
        }
    }
}
