namespace X2Sdk.Communication.Utils.Async
{
	/// <summary>
	/// Work run by AsyncActionExecutor; UserState comes back in the completion arguments.
	/// </summary>
	internal interface IAsyncAction
	{
		object UserState { get; }

		void Execute();
	}
}
