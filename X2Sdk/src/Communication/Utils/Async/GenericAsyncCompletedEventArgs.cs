namespace X2Sdk.Communication.Utils.Async
{
	using System;
	using System.ComponentModel;

	/// <summary>
	/// AsyncCompletedEventArgs that also carries a typed result.
	/// </summary>
	internal class GenericAsyncCompletedEventArgs<T> : AsyncCompletedEventArgs
	{
		private readonly T data;

		public GenericAsyncCompletedEventArgs(T data, Exception exception, bool cancelled, object userState) : 
			base(exception, cancelled, userState)
		{
			this.data = data;
		}
		
		public GenericAsyncCompletedEventArgs(Exception exception, bool cancelled, object userState) :
			base(exception, cancelled, userState)
		{
			// On failure Data holds default(T), but reading it throws first.
			this.data = default(T);
		}
		
		public T Data
		{
			get
			{
				// Raises an exception if an operation failed or was canceled. (see base class documentation)
				this.RaiseExceptionIfNecessary();

				return this.data;
			}
		}
	}
}
