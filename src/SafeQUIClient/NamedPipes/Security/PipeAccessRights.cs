using System;

namespace SafeQUIClient.NamedPipes.Security
{
	/// <summary>
	/// The access rights to a named pipe, with the Win32 values
	/// </summary>
	[Flags]
	public enum PipeAccessRights
	{
		ReadData = 0x1,
		WriteData = 0x2,
		ReadAttributes = 0x80,
		WriteAttributes = 0x100,
		ReadPermissions = 0x20000,
		Synchronize = 0x100000,
		Read = ReadData | ReadAttributes | ReadPermissions,
		Write = WriteData | WriteAttributes,
		ReadWrite = Read | Write,
		FullControl = 0x1F019F
	}
}
