/*
 * Reads a response payload laid out as two id bytes, one error-code byte, then big-endian
 * parameters deserialized by an ICommandParameters.
 */
namespace X2Sdk.Communication.Hid {
	using System.IO;
	using X2Sdk.Communication.General;
	using X2Sdk.Communication.Utils;

	internal class KirbyResponseMessage : Message {

		public KirbyResponseMessage(Message message) : base(message.Key, message.Data) {}

		public byte ErrorCode {
			get {
				// A payload shorter than three bytes has no error-code byte, so it is rejected as
				// a bad message.
				if (this.Data.Length < 3) {
					throw new BadMessageException("No error code in response.", this);
				}

				return this.Data[2];
			}
		}

		public void GetParameters(ICommandParameters commandParameters) {
			EndianBinaryReader reader =
					new EndianBinaryReader(new BinaryReader(
							new MemoryStream(this.Data, 3, this.Data.Length - 3)), false);
			commandParameters.Deserialize(reader);
		}
	}
}
