/*
 * Lays out outgoing frames as a counter byte, a reserved zero byte, a big-endian two-byte payload
 * length, then the payload. Both builders share one 4-bit frame counter, so data frames and ack
 * frames draw from the same sequence. The counter is not locked here, and MessageSocket serializes
 * calls under its txLock.
 */
namespace X2Sdk.Communication.Hid
{
	using System.IO;

	using X2Sdk.Communication.General;

	internal class FrameBuilder
	{
		private const byte reserved = 0;

		private byte frameCounter = 0;

		public byte[] BuildFrame(Message message)
		{
			MemoryStream memoryStream = new MemoryStream();
			BinaryWriter binaryWriter = new BinaryWriter(memoryStream);

			ushort dataLength = (ushort)message.Data.Length;
			// Splits the length high byte first; a 300-byte payload gives MSB 0x01 and LSB 0x2C.
			byte dataLengthMsb = (byte)((dataLength >> sizeof(byte) * 8) & 0x00FF);
			byte dataLengthLsb = (byte)(dataLength & 0x00FF);
			binaryWriter.Write(this.frameCounter);
			binaryWriter.Write(reserved);
			binaryWriter.Write(dataLengthMsb);
			binaryWriter.Write(dataLengthLsb);
			binaryWriter.Write(message.Data);

			// The counter wraps within 0..15, so after 15 the next frame carries 0.
			this.frameCounter = (byte)((this.frameCounter + 1) % 16);

			return memoryStream.ToArray();
		}

		public byte[] BuildAckFrame(ushort ackCmdCode)
		{
			byte[] frameData = new byte[6];

		    frameData[0] = this.frameCounter;
			frameData[1] = reserved;
            frameData[2] = 0;
            // An ack always carries a fixed payload length of 2: the ack command code, high byte
            // first, so 0x1234 is written as 0x12, 0x34.
            frameData[3] = 0x02;
            frameData[4] = (byte)(ackCmdCode >> sizeof(byte) * 8);
            frameData[5] = (byte)(ackCmdCode & 0x00FF);

			this.frameCounter = (byte)((this.frameCounter + 1) % 16);
			return frameData;
		}
	}
}
