/*
 * Bundles a result-returning delegate with zero to three arguments and an optional user state
 * behind IAsyncFunc. AsyncFuncExecutor can then invoke any of them uniformly on a pool thread and
 * pass UserState back in its completion arguments.
 */
namespace X2Sdk.Communication.Utils.Async
{
	using System;

	using X2Sdk.Communication.General;

	internal class AsyncFunc<TResult> : IAsyncFunc
	{
		private readonly Func<TResult> func;

		/// <summary>
		/// Passed through unchanged as the UserState of the completion args built by
		/// AsyncFuncExecutor.
		/// </summary>
		private readonly object userState;

		public object UserState
		{
			get
			{
				return this.userState;
			}
		}

		public AsyncFunc(Func<TResult> func, object userState = null)
		{
			this.func = func;
			this.userState = userState;
		}

		/// <summary>
		/// Returns the result as object, boxing value types. AsyncFuncExecutor casts it back to its
		/// own TResult, so the two TResult types must match; otherwise the cast throws and that
		/// exception reaches the callback instead of a result.
		/// </summary>
		public object Execute()
		{
			return this.func();
		}
	}

	/// <summary>
	/// Arguments are captured at construction and passed unchanged on every Execute call.
	/// </summary>
	internal class AsyncFunc<T1, TResult> : IAsyncFunc
	{
		private readonly Func<T1, TResult> func;

		private readonly T1 param1;

		private readonly object userState;

		public object UserState
		{
			get
			{
				return this.userState;
			}
		}

		public AsyncFunc(Func<T1, TResult> func, T1 param1, object userState = null)
		{
			this.func = func;
			this.param1 = param1;

			this.userState = userState;
		}

		public object Execute()
		{
			return this.func(this.param1);
		}
	}

	internal class AsyncFunc<T1, T2, TResult> : IAsyncFunc
	{
		private readonly Func<T1, T2, TResult> func;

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

		public AsyncFunc(Func<T1, T2, TResult> func, T1 param1, T2 param2, object userState = null)
		{
			this.func = func;
			this.param1 = param1;
			this.param2 = param2;

			this.userState = userState;
		}

		public object Execute()
		{
			return this.func(this.param1, this.param2);
		}
	}

	internal class AsyncFunc<T1, T2, T3, TResult> : IAsyncFunc
	{
		private readonly Func<T1, T2, T3, TResult> func;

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

		public AsyncFunc(Func<T1, T2, T3, TResult> func, T1 param1, T2 param2, T3 param3, object userState = null)
		{
			this.func = func;
			this.param1 = param1;
			this.param2 = param2;
			this.param3 = param3;

			this.userState = userState;
		}

		public object Execute()
		{
			return this.func(this.param1, this.param2, this.param3);
		}
	}
}
