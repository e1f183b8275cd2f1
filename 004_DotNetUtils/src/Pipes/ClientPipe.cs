/*
 * Wraps a named pipe client stream opened for two-way asynchronous I/O and hands it to the base
 * class as its pipeStream. Connect blocks until the server accepts, raises PipeConnected, and then
 * passes this pipe to the reader-start callback given to the constructor.
 */
using System.IO.Pipes;

using System;

namespace DotNetUtils.Pipes
{
    public class ClientPipe : BasicPipe
    {
        public event EventHandler<EventArgs> PipeConnected;

        protected NamedPipeClientStream clientPipeStream;

        public ClientPipe(string serverName, string pipeName, Action<BasicPipe> asyncReaderStart)
        {
            this.asyncReaderStart = asyncReaderStart;
            clientPipeStream = new NamedPipeClientStream(serverName, pipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous);
            pipeStream = clientPipeStream;
        }

        public void Connect()
        {
            clientPipeStream.Connect();
            PipeConnected?.Invoke(this, new EventArgs());
            asyncReaderStart(this);
        }
    }
}
