/*
 * Wraps raw frame data as a command message keyed by its first two bytes.
 */
namespace X2Sdk.Communication.Hid
{
	using X2Sdk.Communication.General;

	internal class KirbyCommandMessage : CommandMessage
	{
		public KirbyCommandMessage(byte[] frameData, long timeoutMs)
			: base(KirbyUtils.GetId(frameData), frameData, timeoutMs)
		{
		}
	}
}
