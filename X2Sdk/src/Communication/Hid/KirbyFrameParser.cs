/*
 * Turns payload bytes into a Message via KirbyUtils, giving null below two bytes.
 */
namespace X2Sdk.Communication.Hid
{
	using X2Sdk.Communication.General;

	internal class KirbyFrameParser : IFrameParser
	{
		public Message ParseFrame(byte[] frameData)
		{
			return KirbyUtils.CreateMessage(frameData);
		}
	}
}
