namespace X2Sdk.Communication.Hid
{
	using System;

	using HidLib;

	using X2Sdk.Communication.General;

	/// <summary>
	/// Strips the HID frame header and hands the payload to KirbyFrameParser.
	/// </summary>
	internal class FrameParser : IFrameParser
	{
		private readonly ILinkDevice linkDevice;

		private readonly KirbyFrameParser kirbyFrameParser;

		public FrameParser(ILinkDevice linkDevice)
		{
			this.linkDevice = linkDevice;
			this.kirbyFrameParser = new KirbyFrameParser();
		}

		/// <summary>
		/// Gets the length of the frame - e.g. the length of the currently used input report buffer.
		/// </summary>
		private short GetFrameLength()
		{
			return this.linkDevice.InputReportByteLength;
		}

		/// <summary>
		/// Gets the max length that the data area of the current frame can cover.
		/// </summary>
		public short GetMaxDataLength()
		{
			// FrameLength - ReportID - 4 bytes data length
			return (short)(this.linkDevice.InputReportByteLength - 1 - 4);
		}

		public Message ParseFrame(byte[] frameData)
		{
			// Only whole input reports are accepted; any other length throws before a header byte
			// is read.
			if (frameData.Length != this.GetFrameLength())
			{
				throw new ArgumentOutOfRangeException("frameData", frameData.Length, "Illegal length");
			}

			ushort length = this.GetDataLength(frameData);

			byte[] data = new byte[length];
			// The data starts at offset 5, one byte later than in FrameBuilder's layout, because
			// incoming reports start with the report ID byte.
			Array.Copy(frameData, Frame.DataIndex, data, 0, length);

			return this.kirbyFrameParser.ParseFrame(data);
		}

		private ushort GetDataLength(byte[] frameData)
		{
			ushort length = 0;
			// MSB
			length += (ushort)(frameData[3] << 8);
			// LSB
			length += (ushort)((frameData[4]) & 0x00FF);

			// This guards the Array.Copy in ParseFrame, so a length larger than the report can
			// never read past its end.
			if (length > this.GetMaxDataLength())
			{
				throw new ArgumentException(string.Format("The frame length ({0}) is greater than the max data length ({1}).", length, this.GetMaxDataLength()));
			}

			return length;
		}
	}
}
