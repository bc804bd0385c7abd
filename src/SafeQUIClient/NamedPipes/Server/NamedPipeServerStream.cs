using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using SafeQUIClient.NamedPipes.NativeMethods;
using SafeQUIClient.NamedPipes.Client;
using SafeQUIClient.NamedPipes.Security;
using System.Security.AccessControl;

namespace SafeQUIClient.NamedPipes.Server
{
	/// <summary>
	/// A class used to communicate with named pipes from the server end
	/// </summary>
	public class NamedPipeServerStream : Stream
	{
		private bool isConnected;
		/// <summary>
		/// Gets a bool value indicating whether a client is connected to this instance.
		/// </summary>
		public bool IsConnected
		{
			get { return isConnected; }
		}
		/// <summary>
		/// Gets a bool value indicating whether the last read completed the current message.
		/// </summary>
		public bool IsMessageComplete
		{
			get { return isMessageComplete; }
		}
		private bool isMessageComplete = true;
		private bool disposed;
		private SafeFileHandle pipeHandle;
		private bool canRead;
		private bool canWrite;
		 

        #region Constructors
		/// <summary>
		/// Creates an instance of a <b>NamedPipeServerStream</b>.
		/// </summary>
		/// <param name="pipeName">The pipe name that is used for the communication.</param>
		/// <param name="direction">The pipe direction.</param>
		/// <param name="mode">The pipe mode.</param>
		/// <param name="maximumInstances">The maximum number of instances allowed on the pipe. A value of zero sets this parameter to 255 instances.</param>
		/// <param name="security">The security attributes for the new pipe.</param>
		public NamedPipeServerStream(string pipeName, PipeDirection direction, PipeMode mode, int maximumInstances, NamedPipeSecurity security)
		{
			if (pipeName == null) throw new ArgumentNullException("pipeName");
			if (pipeName.Length == 0) throw new ArgumentException("pipeName");
			// Overlapped is always added to the open mode because WaitForConnectionAsync passes an
			// overlapped structure to ConnectNamedPipe.
			direction = direction | PipeDirection.Overlapped;
			int openMode = (int)direction;
			int pipeMode = (int)mode;
			// Read and write ability come only from the In and Out bits, so the added Overlapped
			// bit does not change them.
			this.canRead = ((direction & PipeDirection.In) == PipeDirection.In);
			this.canWrite = ((direction & PipeDirection.Out) == PipeDirection.Out);
			if (maximumInstances == 0) maximumInstances = 255;

			IntPtr securityAttributesPtr = IntPtr.Zero, securityDescriptorPtr = IntPtr.Zero;
			AllocSecurityPointers(ref securityAttributesPtr, ref securityDescriptorPtr);

			// Buffer sizes and the default timeout are passed as zero.
			this.pipeHandle = PipeNativeMethods.CreateNamedPipe(pipeName, openMode, pipeMode, maximumInstances, 0, 0, 0, securityAttributesPtr);
			
			// Both blocks are freed right after the create call and before the handle is checked,
			// so they are released on failure as well.
			FreeSecurityPointers(ref securityAttributesPtr, ref securityDescriptorPtr);
			
			if (this.pipeHandle.IsInvalid) throw new ApplicationException("Could not create pipe, win32 error : " + Marshal.GetLastWin32Error());

			// With no security given, the pipe keeps the descriptor it was created with.
			if (security == null) return;
			SetAccessControl(security);
		}
		#endregion

		#region Internal Methods
		/// <summary>
		/// Allocates pointers to SECURITY_DESCRIPTOR and SECURITY_ATTRIBUTES structs
		/// </summary>
		/// <param name="SecurityAttributesPtr">The address of a pointer that holds the address of an allocated SECURITY_ATTRIBUTES struct on return</param>
		/// <param name="SecurityDescriptorPtr">The address of a pointer that holds the address of an allocated SECURITY_DESCRIPTOR struct on return</param>
		protected void AllocSecurityPointers(ref IntPtr SecurityAttributesPtr, ref IntPtr SecurityDescriptorPtr)
		{
			// The descriptor is initialized in unmanaged memory because the native call takes a
			// pointer, then copied back into a managed struct.
			PipeNativeMethods.SECURITY_DESCRIPTOR securityDescriptor = new PipeNativeMethods.SECURITY_DESCRIPTOR();
			IntPtr tempPointer = Marshal.AllocHGlobal(Marshal.SizeOf(securityDescriptor));
			Marshal.StructureToPtr(securityDescriptor, tempPointer, false);
			PipeNativeMethods.InitializeSecurityDescriptor(tempPointer, PipeNativeMethods.SECURITY_DESCRIPTOR_REVISION);
			PipeNativeMethods.SECURITY_DESCRIPTOR sd = (PipeNativeMethods.SECURITY_DESCRIPTOR)Marshal.PtrToStructure(tempPointer, typeof(PipeNativeMethods.SECURITY_DESCRIPTOR));
			Marshal.FreeHGlobal(tempPointer);
			// No DACL in the descriptor, so the pipe gets the default DACL of the user's token; a
			// null DACL would give every user full access.
			if (!PipeNativeMethods.SetSecurityDescriptorDacl(ref sd, false, IntPtr.Zero, false)) throw new ApplicationException("Could not setup DACL for pipe, win32 error : " + Marshal.GetLastWin32Error());
		
			// lpSecurityDescriptor points at this block, so it must stay allocated until
			// CreateNamedPipe returns. The caller owns both blocks and frees them with
			// FreeSecurityPointers.
			SecurityDescriptorPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PipeNativeMethods.SECURITY_DESCRIPTOR)));
			Marshal.StructureToPtr(sd, SecurityDescriptorPtr, false);

			PipeNativeMethods.SECURITY_ATTRIBUTES sa = new PipeNativeMethods.SECURITY_ATTRIBUTES();

			sa.nLength = Marshal.SizeOf(typeof(PipeNativeMethods.SECURITY_ATTRIBUTES));
			sa.lpSecurityDescriptor = SecurityDescriptorPtr;
			// Zero: the pipe handle is not inherited by child processes.
			sa.bInheritHandle = 0;

			SecurityAttributesPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PipeNativeMethods.SECURITY_ATTRIBUTES)));
			Marshal.StructureToPtr(sa, SecurityAttributesPtr, false);
		}
		/// <summary>
		/// Frees memory blocks pointed to by parameters
		/// </summary>
		protected void FreeSecurityPointers(ref IntPtr SecurityAttributesPtr, ref IntPtr SecurityDescriptorPtr)
		{
			Marshal.FreeHGlobal(SecurityAttributesPtr);
			SecurityAttributesPtr = IntPtr.Zero;
			Marshal.FreeHGlobal(SecurityDescriptorPtr);
			SecurityDescriptorPtr = IntPtr.Zero;
		}
		#endregion

		#region Utility Methods
        /// <summary>
        /// Releases the pipe handle
        /// </summary>
        /// <param name="isClosing"></param>
        protected override void Dispose(bool isClosing)
        {
            // Runs only until disposed is set. base.Dispose also runs from the finalizer, but only
            // an explicit dispose closes the handle and sets disposed.
            if (disposed) return;
            base.Dispose(isClosing);
            if (!isClosing) return; //Are we closing explicitly, or from inside the runtime?
            PipeNativeMethods.CloseHandle(this.pipeHandle); //If not, we're using safehandles
            this.pipeHandle.SetHandleAsInvalid(); //Closed above, so the safe handle must not close it again
            disposed = true;
        }
        /// <summary>
        /// Getter for the canread variable
        /// </summary>
        public override bool CanRead
        {
            get { return canRead; }
        }
            
        /// <summary>
        /// Getter for the canwrite variable
        /// </summary>
        public override bool CanWrite
        {
            get { return canWrite; }
        }

		/// <summary>
		/// Reads data from the stream.
		/// </summary>
		/// <param name="buffer">An array of bytes that receives the data read.</param>
		/// <param name="offset">The zero-based byte offset in the buffer at which to begin storing the data.</param>
		/// <param name="count">The maximum number of bytes to read.</param>
		/// <returns></returns>
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (disposed) throw new ObjectDisposedException("named pipe");
            // All count bytes of the temporary array are copied to buffer at offset, so buffer
            // needs at least offset + count bytes even when fewer were read.
            byte[] tempBuffer = new byte[count];
			int read = 0;
			bool success = PipeNativeMethods.ReadFile(pipeHandle, tempBuffer, count, ref read, IntPtr.Zero);
			// The last error is read straight after ReadFile, before any other call can replace
			// it.
			int lastError = Marshal.GetLastWin32Error();
			if (success)
			{
				isMessageComplete = true;
			}
			else
			{
				// 0x6D is reported as the client closing the pipe. 0xEA marks a partial message,
				// so isMessageComplete goes false and the caller must read again.
				if (lastError == 0x6D)
                    throw new IOException("The pipe was closed by the client.");
				else if (lastError == 0xEA)
					isMessageComplete = false;
				else throw new InvalidOperationException("Last Error :" + lastError);
			}
            tempBuffer.CopyTo(buffer, offset);
			return read;
		}


		#region Async
		/// <summary>
		/// Runs on the dedicated thread. The overlapped struct is pinned and the event handle
		/// ref-counted so neither moves nor closes while the connect is pending. An interrupt from
		/// Cancel ends the wait quietly, and the result is then never signalled.
		/// </summary>
		private void WaitForConnectionAsync(object state)
		{
			PipeAsyncResult result = (PipeAsyncResult)state;
			bool gotRef = false;
			EventWaitHandle evHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
			GCHandle overLappedPack = new GCHandle();

			try
			{
				NativeOverlapped overLapped = new NativeOverlapped();
				evHandle.SafeWaitHandle.DangerousAddRef(ref gotRef);
				overLapped.EventHandle = evHandle.SafeWaitHandle.DangerousGetHandle();

				overLappedPack = GCHandle.Alloc(overLapped, GCHandleType.Pinned);
				if (!PipeNativeMethods.ConnectNamedPipe(pipeHandle, overLappedPack.AddrOfPinnedObject()))
				{
					// On error 997 the thread blocks until the overlapped event is set.
					if (Marshal.GetLastWin32Error() == 997) evHandle.WaitOne();
				}
				result.SetEvent();
				result.SetCompleted();
                isConnected = true;
			}
			catch (ThreadInterruptedException)
			{

			}
			finally
			{
				//Free all the pinned objects
				if (overLappedPack.IsAllocated) overLappedPack.Free();
				if (gotRef)	/*If we got a DangerousRef access handle, release it*/ evHandle.SafeWaitHandle.DangerousRelease();
			}
		}

		/// <summary>
		/// Begins an asynchronous operation waiting for a client to connect
		/// </summary>
		/// <returns>An IAsyncResult that represents the asynchronous wait operation</returns>
		public IAsyncResult BeginWaitForConnection()
		{
			// Each wait gets its own thread. PipeAsyncResult holds it so Cancel can interrupt it
			// and EndWaitForConnection can join it.
			Thread dedicatedThread = new Thread(WaitForConnectionAsync);
			dedicatedThread.SetApartmentState(ApartmentState.STA);
			PipeAsyncResult result = new PipeAsyncResult(null, dedicatedThread);
			dedicatedThread.Start(result);
			return result;
		}
		/// <summary>
		/// Cancels the asynchronous wait for a connection if in progress.
		/// </summary>
		/// <param name="ar"></param>
		public void CancelWaitForConnection(IAsyncResult ar)
		{
			((PipeAsyncResult)ar).Cancel();
		}
		/// <summary>
		/// Ends an asynchronous wait operation
		/// </summary>
		/// <param name="ar">The AsyncResult corresponding to this wait</param>
		public void EndWaitForConnection(IAsyncResult ar)
		{
			((PipeAsyncResult)ar).Join();
		}
		#endregion
		#endregion

		#region IPC Methods
		/// <summary>
		/// Reads however many bytes until the message is read.
		/// </summary>
		/// <returns>The message</returns>
		public byte[] ReadMessage()
		{
			// Reads in 1024-byte chunks until a read completes the message. For example, a
			// 2500-byte message takes reads of 1024, 1024 and 452.
			MemoryStream objectStream = new MemoryStream();
			byte[] buffer = new byte[1024];
			do
			{
				int read = Read(buffer, 0, 1024);
				objectStream.Write(buffer, 0, read);
			}
			while (isMessageComplete == false);
			return objectStream.ToArray();
		}

		/// <summary>
		/// Writes data into the stream.
		/// </summary>
		/// <param name="buffer">An array of bytes to be written to the stream.</param>
		/// <param name="offset">The zero-based byte offset in the buffer at which to begin writing</param>
		/// <param name="count">A positive integer, the maximum number of bytes to write into the stream</param>
		public override void Write(byte[] buffer, int offset, int count)
		{
			// Only offset is checked here. Array.Copy throws if offset + count runs past the end
			// of buffer.
			if(offset > buffer.Length) throw new ArgumentOutOfRangeException("offset");
			int written = 0;
			byte[] tempBuffer = new byte[count];
            Array.Copy(buffer, offset, tempBuffer, 0, count);
			if (!PipeNativeMethods.WriteFile(pipeHandle, tempBuffer, count, ref written, IntPtr.Zero))
				throw new InvalidOperationException();

		}
		/// <summary>
		/// Flushes the buffers of the underlying stream
		/// </summary>
		public override void Flush()
		{
		}
		#endregion
		#region Access Control
		/// <summary>
		/// Sets the access control <see cref="NamedPipeSecurity">security</see> for the pipe.
		/// </summary>
		/// <param name="security"></param>
		public void SetAccessControl(NamedPipeSecurity security)
		{
			// Writes only the sections changed on security since its last Persist.
			security.Persist(this.pipeHandle);
		}
		/// <summary>
		/// Retrieves the access control <see cref="NamedPipeSecurity">security</see> for the pipe.
		/// </summary>
		/// <returns></returns>
		public NamedPipeSecurity GetAccessControl()
		{
			// Returns a new object read from the handle with all sections, not a cached one.
			return new NamedPipeSecurity(this.pipeHandle, AccessControlSections.All);
		}
		#endregion
		#region Unsupported overrides
		public override bool CanSeek
		{
			get { return false; }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override long Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		#endregion
    }
}
