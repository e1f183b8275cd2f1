/*
 * Sets up a named pipe server and starts waiting for a client in the constructor. When a client
 * connects, PipeConnected raises Connected and then passes this pipe to the asyncReaderStart
 * delegate, which starts reading. On Windows the pipe uses message mode and an access list:
 * authenticated users get read/write plus some attribute rights, and the current user gets full
 * control. Elsewhere there is no security object and the pipe uses byte mode. The stream is also
 * stored in the base class's pipeStream.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DotNetUtils.Pipes;

public class ServerPipe : BasicPipe
{
	protected NamedPipeServerStream serverPipeStream;

	protected string PipeName { get; set; }
	public    int    Idx      { get; set; }

	public event EventHandler<EventArgs>? Connected;

	/// <summary>
	/// maxCount is the largest number of server instances allowed for this pipe name.
	/// </summary>
	public ServerPipe(string pipeName, int maxCount, Action<BasicPipe> asyncReaderStart)
	{
		this.asyncReaderStart = asyncReaderStart;
		PipeName              = pipeName;
		// Mono on Unix takes neither access rules nor message mode.
		var onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
		var security  = onWindows ? new PipeSecurity() : null;
		security?.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
												  PipeAccessRights.ReadWrite                                      |
												  PipeAccessRights.ReadPermissions                                |
												  PipeAccessRights.WriteAttributes                                |
												  PipeAccessRights.WriteExtendedAttributes
												 , AccessControlType.Allow));
		security?.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!,
												  PipeAccessRights.FullControl, AccessControlType.Allow));
		// Used for both the input buffer and the output buffer.
		const int buffSize = 2048;
		serverPipeStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxCount,
													 onWindows ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte,
													 PipeOptions.Asynchronous, buffSize, buffSize, security);
		pipeStream = serverPipeStream;

		serverPipeStream.BeginWaitForConnection(PipeConnected, null);
	}

	protected void PipeConnected(IAsyncResult ar)
	{
		try
		{
			// Throws when the pipe was disposed or closed before a client connected. Those cases
			// return quietly, with no Connected event and no reader.
			serverPipeStream.EndWaitForConnection(ar);
		}
		catch (Exception e) when (e is ObjectDisposedException or IOException or OperationCanceledException)
		{
			return;
		}

		Connected?.Invoke(this, new EventArgs());

		// Reading starts only after the Connected handlers have run.
		asyncReaderStart(this);
	}
}
