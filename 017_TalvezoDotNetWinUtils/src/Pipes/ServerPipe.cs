/*
 * Creates one instance of a message-mode, asynchronous named-pipe server that authenticated users
 * may use, and starts waiting for a client inside the constructor. When a client connects,
 * PipeConnected completes the wait, raises Connected and passes the pipe to the reader-start
 * callback.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Talvezo.DotNet.WinUtils.Pipes
{
    public class ServerPipe: BasicPipe
    {
        protected NamedPipeServerStream serverPipeStream;


        // ===============================================
        public event EventHandler<EventArgs> Connected;
        protected string PipeName { get; set; }
        public int Idx { get; set; }

        public ServerPipe(string pipeName, int maxCount, Action<BasicPipe> asyncReaderStart)
        {
            this.asyncReaderStart = asyncReaderStart;

            PipeName = pipeName;

            // https://stackoverflow.com/questions/19714121/why-authenticateduser-does-not-have-account-type-sidtype-authentication-id-tok
            PipeSecurity ps = new PipeSecurity();
            // Lets the authenticated-users group read and write data and attributes, read
            // permissions and create new instances, so clients running under other logged-on
            // accounts can open the pipe.
            ps.SetAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), 
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | 
                PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | 
                PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions, 
                AccessControlType.Allow)
            );

            //Server pipe
            serverPipeStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                maxCount, PipeTransmissionMode.Message, 
                PipeOptions.Asynchronous, 
                2048, 2048, ps);
            pipeStream = serverPipeStream;
            //Accept a connection in async mode.
            serverPipeStream.BeginWaitForConnection(PipeConnected, null);


        }// end 
        protected void PipeConnected(IAsyncResult ar)
        {
            try
            {
                // If the stream was disposed, the wait was cancelled or an I/O error occurred, the
                // wait ends quietly, without raising Connected or starting the reader.
                serverPipeStream.EndWaitForConnection(ar);
            }
            catch (ObjectDisposedException) { return; }
            catch (IOException) { return; }
            catch (OperationCanceledException) { return; }
            Connected?.Invoke(this, EventArgs.Empty);
            asyncReaderStart?.Invoke(this);
        }

    }
}
