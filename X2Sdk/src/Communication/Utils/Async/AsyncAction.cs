/*
 * Bundles a delegate with zero to three arguments and an optional user state behind IAsyncAction.
 * AsyncActionExecutor can then run any of them on a pool thread through one Execute call and hand
 * UserState back in its completion arguments.
 */
namespace X2Sdk.Communication.Utils.Async
{
	using System;

	internal class AsyncAction : IAsyncAction
	{
		private readonly Action action;

		/// <summary>
		/// Passed through untouched as the UserState of the AsyncCompletedEventArgs built by
		/// AsyncActionExecutor.
		/// </summary>
		private readonly object userState;

		public object UserState
		{
			get
			{
				return this.userState;
			}
		}

		public AsyncAction(Action action, object userState = null)
		{
			this.action = action;
			this.userState = userState;
		}

		/// <summary>
		/// Exceptions from the delegate propagate; AsyncActionExecutor catches them and reports
		/// them through the callback.
		/// </summary>
		public void Execute()
		{
			this.action();
		}
	}

	/// <summary>
	/// Arguments are stored at construction, so Execute later passes those values even if the
	/// caller's variables change afterwards.
	/// </summary>
	internal class AsyncAction<T1> : IAsyncAction
	{
		private readonly Action<T1> action;

		private readonly T1 param1;

		private readonly object userState;

		public object UserState
		{
			get
			{
				return this.userState;
			}
		}

		public AsyncAction(Action<T1> action, T1 param1, object userState = null)
		{
			this.action = action;
			this.param1 = param1;

			this.userState = userState;
		}
		
		public void Execute()
		{
			this.action(this.param1);
		}
	}

	internal class AsyncAction<T1, T2> : IAsyncAction
	{
		private readonly Action<T1, T2> action;

		private readonly T1 param1;

		private readonly T2 param2;

		private readonly object userState;

		public object UserState
		{
			get
			{
				return this.userState;
			}
		}

		public AsyncAction(Action<T1, T2> action, T1 param1, T2 param2, object userState = null)
		{
			this.action = action;
			this.param1 = param1;
			this.param2 = param2;

			this.userState = userState;
		}

		public void Execute()
		{
			this.action(this.param1, this.param2);
		}
	}

	internal class AsyncAction<T1, T2, T3> : IAsyncAction
	{
		private readonly Action<T1, T2, T3> action;

		private readonly T1 param1;

		private readonly T2 param2;

		private readonly T3 param3;

		private readonly object userState;

		public object UserState
		{
			get
			{
				return this.userState;
			}
		}

		public AsyncAction(Action<T1, T2, T3> action, T1 param1, T2 param2, T3 param3, object userState = null)
		{
			this.action = action;
			this.param1 = param1;
			this.param2 = param2;
			this.param3 = param3;

			this.userState = userState;
		}

		public void Execute()
		{
			this.action(this.param1, this.param2, this.param3);
		}
	}

}
