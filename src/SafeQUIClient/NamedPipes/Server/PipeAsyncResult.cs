using System;
using System.Threading;

namespace SafeQUIClient.NamedPipes.Server
{
	/// <summary>
	/// Encapsulates the state of an asynchronous wait operation
	/// </summary>
	public class PipeAsyncResult : IAsyncResult
	{
		private object state;
		/// <summary>
		/// Manual reset: once set, every current and later wait returns until ResetEvent is called.
		/// </summary>
		private EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
		private bool isCompleted;
		private Thread dedicatedThread;
		/// <summary>
		/// Gets a <see cref="System.Threading.Thread"/> object corresponding to the thread that the wait operation is performed on
		/// </summary>
		public Thread DedicatedThread
		{
			get { return dedicatedThread; }
		}
		public void SetEvent()
		{
			waitHandle.Set();
		}
		public void ResetEvent()
		{
			waitHandle.Reset();
		}
		public void SetCompleted()
		{
			isCompleted = true;
		}

		/// <summary>
		/// Cancels the asynchronous operation
		/// </summary>
		public void Cancel()
		{
			// The interrupt comes first and is caught by WaitForConnectionAsync; the abort
			// follows.
			dedicatedThread.Interrupt();
			dedicatedThread.Abort();
		}
		/// <summary>
		/// Waits for the thread to end
		/// </summary>
		public void Join()
		{
			// Blocks until the wait thread ends, whether it connected or was cancelled.
			dedicatedThread.Join();
		}

		public PipeAsyncResult(object state, Thread thread)
		{
			this.state = state;
			this.dedicatedThread = thread;
		}
		#region IAsyncResult Members
		/// <summary>
		/// Gets an object containing the state that was passed into the BeginXXX method
		/// </summary>
		public object AsyncState
		{
			get { return state; }
		}
		/// <summary>
		/// Gets a <see cref="System.Threading.WaitHandle"/> implementation to signal completion
		/// </summary>
		public WaitHandle AsyncWaitHandle
		{
			get { return waitHandle; }
		}
		/// <summary>
		/// Always returns false - the operation will always complete asynchronously
		/// </summary>
		public bool CompletedSynchronously
		{
			get { return false; }
		}
		/// <summary>
		/// Gets a bool value indicating whether the asynchronous wait has completed
		/// </summary>
		public bool IsCompleted
		{
			get { return isCompleted; }
			set { isCompleted = value; }
		}
		#endregion
	}
}
