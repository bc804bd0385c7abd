using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SafeQUIClient.NamedPipes.NativeMethods;
using SafeQUIClient.NamedPipes.Server;

namespace SafeQUIClient.NamedPipes.Client
{
	/// <summary>
	/// The client end of a named pipe in message mode
	/// </summary>
	public class NamedPipeClientStream : IDisposable
	{
		private readonly SafeFileHandle pipeHandle;

		/// <summary>
		/// Connects to a pipe that a server is waiting on, and sets its read mode to messages.
		/// </summary>
		/// <param name="pipeName">The pipe name, such as \\.\pipe\safeq_user</param>
		public NamedPipeClientStream(string pipeName)
		{
			pipeHandle = PipeNativeMethods.CreateFile(pipeName, PipeNativeMethods.GENERIC_READ_WRITE, 0, IntPtr.Zero, PipeNativeMethods.OPEN_EXISTING, 0, IntPtr.Zero);
			if (pipeHandle.IsInvalid) throw new IOException("Could not connect to pipe, win32 error : " + Marshal.GetLastWin32Error());
			int mode = (int)PipeMode.MessageRead;
			if (!PipeNativeMethods.SetNamedPipeHandleState(pipeHandle, ref mode, IntPtr.Zero, IntPtr.Zero))
				throw new IOException("Could not set the read mode, win32 error : " + Marshal.GetLastWin32Error());
		}

		/// <summary>
		/// Sends the bytes as one message.
		/// </summary>
		/// <param name="message">The message</param>
		public void Write(byte[] message)
		{
			int written = 0;
			if (!PipeNativeMethods.WriteFile(pipeHandle, message, message.Length, ref written, IntPtr.Zero))
				throw new IOException("Could not write to pipe, win32 error : " + Marshal.GetLastWin32Error());
		}

		/// <summary>
		/// Reads however many bytes until the message is read.
		/// </summary>
		/// <returns>The message</returns>
		public byte[] ReadMessage()
		{
			MemoryStream objectStream = new MemoryStream();
			byte[] buffer = new byte[1024];
			bool isMessageComplete;
			do
			{
				int read = 0;
				isMessageComplete = PipeNativeMethods.ReadFile(pipeHandle, buffer, buffer.Length, ref read, IntPtr.Zero);
				int lastError = Marshal.GetLastWin32Error();
				// 0xEA: more data, the rest of the message comes with the next read
				if (!isMessageComplete && lastError != 0xEA) throw new IOException("The pipe was closed by the server, win32 error : " + lastError);
				objectStream.Write(buffer, 0, read);
			}
			while (!isMessageComplete);
			return objectStream.ToArray();
		}

		/// <summary>
		/// Closes the pipe handle
		/// </summary>
		public void Dispose()
		{
			PipeNativeMethods.CloseHandle(pipeHandle);
			// Closed above, so the safe handle must not close it again
			pipeHandle.SetHandleAsInvalid();
		}
	}
}
