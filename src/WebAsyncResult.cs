using System;
using System.Threading;

namespace WebLibrary
{
	/// <summary>
	/// The state of an asynchronous call of HttpRequest; WaitHandle is set when the call completes.
	/// </summary>
	public class WebAsyncResult : IAsyncResult
	{
		private AsyncCallback callback;
		private object state;
		private bool completedsynchronously;
		private ManualResetEvent waithandle = new ManualResetEvent(false);

		/// <summary>
		/// For internal use only.
		/// </summary>
		internal WebAsyncResult(AsyncCallback Callback, object State, bool CompletedSynchronously)
		{
			callback = Callback;
			state = State;
			completedsynchronously = CompletedSynchronously;
		}

		/// <summary>
		/// The callback to call when the call completes.
		/// </summary>
		public AsyncCallback Callback
		{
			get
			{
				return callback;
			}
		}

		/// <summary>
		/// The event that is set when the call completes.
		/// </summary>
		public ManualResetEvent WaitHandle
		{
			get
			{
				return waithandle;
			}
		}

		public object AsyncState
		{
			get
			{
				return state;
			}
		}

		public WaitHandle AsyncWaitHandle
		{
			get
			{
				return waithandle;
			}
		}

		public bool CompletedSynchronously
		{
			get
			{
				return completedsynchronously;
			}
		}

		public bool IsCompleted
		{
			get
			{
				return waithandle.WaitOne(0);
			}
		}
	}
}
