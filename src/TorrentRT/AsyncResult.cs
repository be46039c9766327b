/*
 * Holds the outcome of an asynchronous operation: SetResult stores a value or exception, marks it
 * complete and signals the wait handle that consumers block on.
 */
using System;
using System.Threading;

namespace TorrentRT {
	public class AsyncResult<T> : IAsyncResult, IDisposable {
		internal Exception exception;
		object state;
		public T result;

		bool complete;
		internal ManualResetEvent e = new ManualResetEvent(false);
		
		public AsyncResult(object state)
		{
			this.state = state;
		}
		public void SetResult(T result, Exception ex)
		{
			this.result = result;
			exception = ex;
			complete = true;
			e.Set ();
		}
		public object AsyncState { get { return state; } }
		public WaitHandle AsyncWaitHandle { get {  return e; } }
		public bool CompletedSynchronously { get { return false; } }
		public bool IsCompleted { get {  return complete; } }
		
		/// <summary>
		/// After disposal AsyncWaitHandle returns null.
		/// </summary>
		public void Dispose()
		{
			if ( e != null ) {
				e.Dispose ();
				e = null;
			}
		}
	}
}
