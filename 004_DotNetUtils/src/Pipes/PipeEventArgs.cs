/*
 * Carries one pipe payload, either as a string or as a byte buffer with a length.
 */
using System;

namespace DotNetUtils.Pipes;

public class PipeEventArgs
{
	public PipeEventArgs(String str)
	{
		String = str;
	}

	/// <summary>
	/// Len tells how many bytes of Data to use.
	/// </summary>
	public PipeEventArgs(byte[] data, int len)
	{
		Data = data;
		Len = len;
	}

	public Byte[] Data { get; protected set; }
	public int     Len  { get; protected set; }

	public String String { get; protected set; }
}
