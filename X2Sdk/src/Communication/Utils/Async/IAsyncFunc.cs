namespace X2Sdk.Communication.Utils.Async
{
	/// <summary>
	/// Work run by AsyncFuncExecutor; the result is returned as an object.
	/// </summary>
	internal interface IAsyncFunc
	{
		object UserState { get; }

		object Execute();
	}
}
