using System;
using System.Threading;
using System.Runtime.CompilerServices;

/// <summary>
/// This class implements the IAsyncResult interface.
/// </summary>
internal class SimpleAsyncResult : IAsyncResult
{
	/// <summary>
	/// Creates a new instance of SimpleAsyncResult class and set the needed values.
	/// </summary>
	/// <param name="callback">The callback method.</param>
	/// <param name="state">The state object.</param>
	public SimpleAsyncResult(AsyncCallback callback, object state)
	{
		this.Callback = callback;
		this.Context = state;
	}

	internal Exception Exception
	{
		get { return _Exception; }
		set { _Exception = value; }
	}

	internal object Context
	{
		get { return _State; }
		set { _State = value; }
	}

	internal AsyncCallback Callback
	{
		get { return _Callback; }
		set { _Callback = value; }
	}

	internal object Tag
	{
		get { return _Result; }
		set { _Result = value; }
	}

	/// <summary>
	/// IsCompleted becomes true before the wait handle is set, so a waiter that wakes sees the
	/// operation finished. The callback runs on the completing thread.
	/// </summary>
	internal void Complete()
	{
		_IsCompleted = true;

		_ResetEvent.Set();
		Callback?.Invoke(this);
	}

	#region IAsyncResult Interface

	/// <summary>
	/// User defined state object.
	/// </summary>
	public object AsyncState
	{
		get { return this.Context; }
	}

	/// <summary>
	/// Gets a System.Threading.WaitHandle that is used to wait for an asynchronous
	/// operation to complete.
	/// </summary>
	public WaitHandle AsyncWaitHandle
	{
		get { return _ResetEvent; }
	}

	/// <summary>
	///  Gets a bool value indicating whether the asynchronous operation completed
	///  synchronously.
	/// </summary>
	public bool CompletedSynchronously
	{
		// Always false, even when the work finished before the begin call returned.
		get { return false; }
	}

	/// <summary>
	///  Gets a bool value indicating whether the asynchronous operation has completed.
	/// </summary>
	public bool IsCompleted
	{
		get { return _IsCompleted; }
	}
	#endregion

	/// <summary>
	/// Exception and Tag carry the outcome for the end call to read. Nothing here sets them.
	/// </summary>
	private Exception _Exception = null;
	private object _State = null;
	private AsyncCallback _Callback = null;
	private object _Result = null;
	/// <summary>
	/// The event is never disposed here, so the handle lives until the object is collected.
	/// </summary>
	private ManualResetEvent _ResetEvent = new ManualResetEvent(false);
	private bool _IsCompleted = false;
}
