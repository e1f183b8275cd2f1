/*
 * Wraps an asynchronous, two-way named-pipe client stream in the shared pipe base class. Connect
 * blocks until the server accepts, then raises PipeConnected, then passes the pipe to the
 * reader-start callback, so reading only begins once a connection exists.
 */
using System;
using System.IO.Pipes;

// ===============================================
// https://docs.microsoft.com/en-us/dotnet/api/system.io.pipes.anonymouspipeserverstream?view=net-5.0
// Async IO example
// https://docs.microsoft.com/en-us/dotnet/standard/io/how-to-use-named-pipes-for-network-interprocess-communication
// ===============================================
namespace Talvezo.DotNet.WinUtils.Pipes
{
    public class ClientPipe : BasicPipe
    {
        protected NamedPipeClientStream clientPipeStream;

        public event EventHandler<EventArgs> PipeConnected;

        // ===============================================
        public ClientPipe(string serverName, string pipeName, Action<BasicPipe> asyncReaderStart)
        {
            this.asyncReaderStart = asyncReaderStart;
            // PipeOptions.Asynchronous opens the handle for asynchronous I/O, which the reader
            // started after connecting can use.
            this.clientPipeStream = new NamedPipeClientStream(serverName, pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous
            );
            this.pipeStream = clientPipeStream;

        }// end 

        public void Connect()
        {
            clientPipeStream?.Connect();
            PipeConnected?.Invoke(this, EventArgs.Empty);

            // This runs last, so the reader is never started on a stream that has not connected.
            asyncReaderStart?.Invoke(this);
        }
    }
}
