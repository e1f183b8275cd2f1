using System;
using System.IO.Pipes;
using System.Text;

namespace DotNetUtils.Pipes;

/// <summary>
/// Shared part of ClientPipe and ServerPipe: the stream, the reader started on connect, writing,
/// and the DataReceived / PipeClosed events.
/// </summary>
public abstract class BasicPipe
{
	public event EventHandler<PipeEventArgs> DataReceived;
	public event EventHandler<EventArgs>     PipeClosed;

	protected PipeStream         pipeStream;
	protected Action<BasicPipe> asyncReaderStart;

	public bool IsConnected()
	{
		return pipeStream != null && pipeStream.IsConnected;
	}

	/// <summary>
	/// Writes are flushed as they are made, so closing drops nothing the caller wrote.
	/// </summary>
	public void Close()
	{
		pipeStream?.Dispose();
		pipeStream = null;
	}

	/// <summary>
	/// Reads until the other end closes; each read is raised as one UTF-8 string.
	/// </summary>
	public void StartStringReaderAsync()
	{
		StartByteReaderAsync((b, len) => DataReceived?.Invoke(this, new PipeEventArgs(Encoding.UTF8.GetString(b, 0, len))));
	}

	public void StartByteReaderAsync(Action<byte[], int> packetReceived)
	{
		var data = new byte[2048];
		pipeStream.ReadAsync(data, 0, data.Length).ContinueWith(t =>
		{
			var len = t.IsFaulted || t.IsCanceled ? 0 : t.Result;
			if (len == 0)
			{
				PipeClosed?.Invoke(this, EventArgs.Empty);
				return;
			}

			packetReceived(data, len);
			StartByteReaderAsync(packetReceived);
		});
	}

	public void WriteString(string str)
	{
		var bytes = Encoding.UTF8.GetBytes(str);
		pipeStream.Write(bytes, 0, bytes.Length);
		pipeStream.Flush();
	}
}
