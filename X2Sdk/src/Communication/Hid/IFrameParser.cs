namespace X2Sdk.Communication.Hid
{
	using X2Sdk.Communication.General;

	/// <summary>
	/// Turns received frame data into a Message.
	/// </summary>
	internal interface IFrameParser
	{
		Message ParseFrame(byte[] frameData);
	}
}
