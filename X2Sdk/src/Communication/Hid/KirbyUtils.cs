/*
 * Derives a 16-bit id from the first two payload bytes, high byte first, and wraps payloads as
 * Messages.
 */
namespace X2Sdk.Communication.Hid {

	using X2Sdk.Communication.General;

	internal static class KirbyUtils {

		public static Message CreateMessage(byte[] frameData) {
			if (frameData.Length < 2) {
				return null;
			}

			return new Message(GetId(frameData), frameData);
		}

		public static ushort GetId(byte[] frameData) {
			// Example: bytes 0x01 and 0x2C give 0x0100 + 0x2C = 300.
			ushort value = (ushort)((frameData[0] << 8) & 0xFF00);
			value += frameData[1];
			return value;
		}
	}
}
