/*
 * Wraps a received message as an event and reads its parameters, which start after the two id
 * bytes.
 */
namespace X2Sdk.Communication.Hid {
	using System.IO;
	using X2Sdk.Communication.General;
	using X2Sdk.Communication.Utils;

	internal class KirbyEventMessage : Message {

		public KirbyEventMessage(Message message) : base(message.Key, message.Data) {}

		/// <summary>
		/// Gets the parameters of the event message.
		/// </summary>
		public static void GetParameters(Message message, ICommandParameters commandParameters) {
			// Starts the stream at offset 2 and reads big-endian; a payload under two bytes gives
			// a negative count and MemoryStream throws.
			EndianBinaryReader reader =
					new EndianBinaryReader(new BinaryReader(
							new MemoryStream(message.Data, 2, message.Data.Length - 2)), false);
			commandParameters.Deserialize(reader);
		}

		public void GetParameters(ICommandParameters commandParameters) {
			GetParameters(this, commandParameters);
		}

	}
}
