using System;

namespace SafeQUIClient.NamedPipes.Server
{
	/// <summary>
	/// The open mode of a pipe, with the Win32 values
	/// </summary>
	[Flags]
	public enum PipeDirection
	{
		In = 0x1,
		Out = 0x2,
		Duplex = 0x3,
		Overlapped = 0x40000000
	}
}
