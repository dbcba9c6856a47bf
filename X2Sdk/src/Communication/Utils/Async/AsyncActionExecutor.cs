/*
 * Runs an IAsyncAction on a thread-pool thread and posts the outcome to the thread that called
 * Execute. The static Execute builds an executor, which captures that thread's Dispatcher, and
 * queues the worker. The worker runs the action, catches any exception, and, if a callback was
 * given, posts an AsyncCompletedEventArgs through the captured dispatcher.
 */
namespace X2Sdk.Communication.Utils.Async
{
	using System;
	using System.Windows.Threading;

	internal class AsyncActionExecutor
	{
		private readonly Action<System.ComponentModel.AsyncCompletedEventArgs> completedCallback;

		private readonly Dispatcher dispatcher;

		private readonly IAsyncAction asyncAction;

		private AsyncActionExecutor(Action<System.ComponentModel.AsyncCompletedEventArgs> completedCallback, IAsyncAction asyncAction)
		{
			this.completedCallback = completedCallback;
			this.asyncAction = asyncAction;

			// Runs on the caller's thread because the constructor is invoked inside Execute; the
			// callback only runs if that thread pumps its dispatcher.
			this.dispatcher = Dispatcher.CurrentDispatcher;
		}

		/// <summary>
		/// Executes a work item in a new worker thread.
		/// </summary>
		/// <param name="completedCallback"></param>
		/// <param name="asyncAction"></param>
		public static void Execute(Action<System.ComponentModel.AsyncCompletedEventArgs> completedCallback, IAsyncAction asyncAction)
		{
			AsyncActionExecutor asyncActionExecutor = new AsyncActionExecutor(completedCallback, asyncAction);

			System.Threading.ThreadPool.QueueUserWorkItem(AsyncActionWorker, asyncActionExecutor);
		}

		private static void AsyncActionWorker(object obj)
		{
			AsyncActionExecutor asyncActionExecutor = (AsyncActionExecutor)obj;

			Exception exception = null;

			// Catching here routes a failure into the args' Error instead of letting it escape on
			// a pool thread.
			try
			{
				asyncActionExecutor.asyncAction.Execute();
			}
			catch (Exception exc)
			{
				exception = exc;
			}

			// With no callback the action still runs, and its outcome, including any exception, is
			// discarded.
			if (asyncActionExecutor.completedCallback != null)
			{
				// Cancelled is always false, since nothing here can cancel the action.
				System.ComponentModel.AsyncCompletedEventArgs eventArgs = new System.ComponentModel.AsyncCompletedEventArgs(exception, false, asyncActionExecutor.asyncAction.UserState);

                asyncActionExecutor.dispatcher.BeginInvoke(DispatcherPriority.Normal, asyncActionExecutor.completedCallback, eventArgs);
			}
		}
	}
}
