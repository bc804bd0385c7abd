using System;

namespace SafeQUIClient.NamedPipes.Server
{
	/// <summary>
	/// The type and read mode of a pipe, with the Win32 values
	/// </summary>
	[Flags]
	public enum PipeMode
	{
		MessageRead = 0x2,
		MessageType = 0x4
	}
}
