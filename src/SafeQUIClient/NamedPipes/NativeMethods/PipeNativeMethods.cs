/*
 * Declares the kernel32 and advapi32 entry points and the structure layouts that the named pipe
 * code calls through P/Invoke. NamedPipeClientStream opens the pipe with CreateFile, sets message
 * read mode with SetNamedPipeHandleState, then moves messages with WriteFile and ReadFile and ends
 * with CloseHandle. Each import sets SetLastError, so a false return can be followed by
 * Marshal.GetLastWin32Error, as the client's exceptions do. CreateNamedPipe, ConnectNamedPipe and
 * the security descriptor pair are the server end's calls.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SafeQUIClient.NamedPipes.NativeMethods
{
	/// <summary>
	/// The Win32 functions and structures that the named pipe streams call
	/// </summary>
	public static class PipeNativeMethods
	{
		/// <summary>
		/// The only revision that InitializeSecurityDescriptor accepts
		/// </summary>
		public const uint SECURITY_DESCRIPTOR_REVISION = 1;

		/// <summary>
		/// GENERIC_READ | GENERIC_WRITE, for CreateFile
		/// </summary>
		public const uint GENERIC_READ_WRITE = 0xC0000000;

		/// <summary>
		/// OPEN_EXISTING, for CreateFile
		/// </summary>
		public const uint OPEN_EXISTING = 3;

		/// <summary>
		/// The absolute security descriptor
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SECURITY_DESCRIPTOR
		{
			/// <summary>
			/// Order and widths follow the Win32 absolute descriptor (two bytes, a 16-bit control
			/// word, then four pointers), so the struct can be passed by ref to
			/// SetSecurityDescriptorDacl.
			/// </summary>
			public byte revision;
			public byte size;
			public short control;
			public IntPtr owner;
			public IntPtr group;
			public IntPtr sacl;
			public IntPtr dacl;
		}

		/// <summary>
		/// The security attributes of a new object
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SECURITY_ATTRIBUTES
		{
			/// <summary>
			/// Win32 expects this set to the structure's byte size before the structure is passed.
			/// </summary>
			public int nLength;
			public IntPtr lpSecurityDescriptor;
			public int bInheritHandle;
		}

		/// <summary>
		/// CharSet.Auto binds the wide function on Windows, so the pipe name goes over as UTF-16;
		/// passing IntPtr.Zero for the attributes gives default security.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern SafeFileHandle CreateNamedPipe(string lpName, int dwOpenMode, int dwPipeMode, int nMaxInstances, int nOutBufferSize, int nInBufferSize, int nDefaultTimeOut, IntPtr lpSecurityAttributes);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ConnectNamedPipe(SafeFileHandle hNamedPipe, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool SetNamedPipeHandleState(SafeFileHandle hNamedPipe, ref int lpMode, IntPtr lpMaxCollectionCount, IntPtr lpCollectDataTimeout);

		/// <summary>
		/// With a null lpOverlapped the read blocks; when a message is longer than the buffer it
		/// returns false with the partial count set, which ReadMessage keeps reading after.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ReadFile(SafeFileHandle hFile, byte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool WriteFile(SafeFileHandle hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(SafeFileHandle hObject);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool InitializeSecurityDescriptor(IntPtr pSecurityDescriptor, uint dwRevision);

		/// <summary>
		/// Takes the descriptor by ref, while InitializeSecurityDescriptor takes a pointer, so both
		/// calls must reach the same memory.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool SetSecurityDescriptorDacl(ref SECURITY_DESCRIPTOR sd, bool daclPresent, IntPtr dacl, bool daclDefaulted);
	}
}
