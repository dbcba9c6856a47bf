namespace X2Sdk.Communication.Hid
{
    /// <summary>
    /// Constants relating to the different frame formats.
    /// </summary>
    internal static class Frame
    {
        /// <summary>
        /// The length in bytes that the header of a frame occupies.
        /// </summary>
        public const int FrameHeaderLength = 4;

        /// <summary>
        /// The index that the frame info byte occupies. Using bit masks the ack, frame type and frame number can be found out.
        /// </summary>
        public const int FrameInfoIndex = 1;

        /// <summary>
        /// The index of the ack request bit in the frame info byte.
        /// </summary>
        public const int AckRequestBitIndex = 6;

        /// <summary>
        /// The index of the frame type bit in the frame info byte.
        /// </summary>
        public const int FrameTypeBitIndex = 4;

        /// <summary>
        /// The index into the frame where the data length is specified.
        /// </summary>
        public const int DataLengthIndex = 3;

        /// <summary>
        /// The index into the frame where the data payload starts.
        /// </summary>
        public const int DataIndex = 5;

        /// <summary>
        /// The mask used to check if the message require an ack from the host.
        /// </summary>
        public const byte AckRequestMask = 0x40;

        /// <summary>
        /// The mask used to check if the frame is a Kirby or Legacy frame.
        /// </summary>
        public const byte FrameTypeMask = 0x10;

        /// <summary>
        /// The mask used to check the number of the frame.
        /// </summary>
        public const byte FrameCounterMask = 0x0F;

        /// <summary>
        /// Checks if the given frame is a Kirby frame.
        /// </summary>
        /// <param name="frameData">The frame data to check.</param>
        /// <returns>True if the frame data represents a Kirby frame, false otherwise.</returns>
        public static bool IsKirby(byte[] frameData)
        {
            // Bit 4 of the info byte: 0 means Kirby, 1 means Legacy; e.g. 0x10 is Legacy.
            byte frameType = (byte)((frameData[FrameInfoIndex] & FrameTypeMask) >> FrameTypeBitIndex);
            return frameType == 0;
        }

        /// <summary>
        /// Checks if the given frame is a Legacy frame.
        /// </summary>
        /// <param name="frameData">The frame data to check.</param>
        /// <returns>True if the frame data represents a Legacy frame, false otherwise.</returns>
        public static bool IsLegacy(byte[] frameData)
        {
            byte frameType = (byte)((frameData[FrameInfoIndex] & FrameTypeMask) >> FrameTypeBitIndex);
            return frameType == 1;
        }

        /// <summary>
        /// Checks if an ack for the given frame is requested.
        /// </summary>
        /// <param name="frameData">The frame data to check.</param>
        /// <returns>True if an ack is requested, false otherwise.</returns>
        public static bool AckIsRequested(byte[] frameData)
        {
            // Bit 6 set (0x40) requests an ack; e.g. info byte 0x4F gives 1.
            byte ackRequest = (byte)((frameData[FrameInfoIndex] & AckRequestMask) >> AckRequestBitIndex);
            return ackRequest == 1;
        }

        /// <summary>
        /// Returns the frame data payload as an string.
        /// </summary>
        /// <param name="frameData">The frame data to get the payload from.</param>
        public static string GetDataAsString(byte[] frameData)
        {
            // Each carriage return in the payload is expanded to a carriage return and line feed.
            return System.Text.Encoding.ASCII.GetString(frameData, Frame.DataIndex, frameData.Length - Frame.DataIndex).Replace("\r", "\r\n");
        }
    }
}
