namespace X2Sdk.Communication.Utils.Async
{
	using System;
	using System.Threading;
	using System.Windows.Threading;

	/// <summary>
	/// Get() implementation with "return values", returned via GenericAsyncCompletedEventArgs
	/// </summary>
	internal class AsyncFuncExecutor<TResult>
	{
		private readonly Action<GenericAsyncCompletedEventArgs<TResult>> completedCallback;
		
		private readonly Dispatcher dispatcher;

		private readonly IAsyncFunc asyncFunc;

		private AsyncFuncExecutor(Action<GenericAsyncCompletedEventArgs<TResult>> completedCallback, IAsyncFunc asyncFunc)
		{
			this.completedCallback = completedCallback;
			this.asyncFunc = asyncFunc;

			// This captures the calling thread's dispatcher, which is where the callback will run.
			this.dispatcher = Dispatcher.CurrentDispatcher;
		}

		/// <summary>
		/// Executes a work item in a new worker thread. Results are returned as arguments in the callback function.
		/// </summary>
		/// <param name="completedCallback">Callback function.</param>
		/// <param name="asyncFunc">Object containing the command parameters.</param>
		public static void Execute(Action<GenericAsyncCompletedEventArgs<TResult>> completedCallback, IAsyncFunc asyncFunc)
		{
			AsyncFuncExecutor<TResult> asyncFuncExecutor = new AsyncFuncExecutor<TResult>(completedCallback, asyncFunc);

			System.Threading.ThreadPool.QueueUserWorkItem(AsyncFuncWorker, asyncFuncExecutor);
		}

		private static void AsyncFuncWorker(object obj)
		{
			GenericAsyncCompletedEventArgs<TResult> eventArgs;
			AsyncFuncExecutor<TResult> asyncFuncExecutor = (AsyncFuncExecutor<TResult>)obj;

			try
			{
				// The cast throws if TResult does not match the function's result type; that
				// exception is caught and passed on like any other failure.
				TResult result = (TResult)asyncFuncExecutor.asyncFunc.Execute();

				eventArgs = new GenericAsyncCompletedEventArgs<TResult>(result, null, false, asyncFuncExecutor.asyncFunc.UserState);
			}
			catch (Exception exception)
			{
				eventArgs = new GenericAsyncCompletedEventArgs<TResult>(exception, false, asyncFuncExecutor.asyncFunc.UserState);
			}

			if (asyncFuncExecutor.completedCallback != null)
			{
                // With no callback, both the result and any exception are dropped.
                asyncFuncExecutor.dispatcher.BeginInvoke(DispatcherPriority.Normal, asyncFuncExecutor.completedCallback, eventArgs);
			}
		}
	}
}
