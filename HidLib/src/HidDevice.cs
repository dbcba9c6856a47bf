namespace HidLib
{
    /// <summary>
    /// Communicates with a device connected over USB HID protocol class.
    /// </summary>
    public class HidDevice : ILinkDevice
    {
        /// <summary>
        /// Owns the device handles. Every member of this class forwards to it.
        /// </summary>
        private readonly Hid hid;

        /// <summary>
        /// USB vendor identification number as defined by USB-IF. Microsoft has 0x045E for example.
        /// </summary>
        /// <returns>Vendor ID</returns>
        public ushort VendorId
        {
            get { return hid.VendorId; }
        }

        /// <summary>
        /// USB product identification number as defined by the vendor.
        /// </summary>
        /// <returns>Product ID</returns>
        public ushort ProductId
        {
            get { return hid.ProductId; }
        }

        public byte[] InputReportBuffer
        {
            get { return hid.InputReportBuffer; }
        }

        public short InputReportByteLength
        {
            get { return hid.InputReportByteLength; }
        }

        public short OutputReportByteLength
        {
            get { return hid.OutputReportByteLength; }
        }

        /// <summary>
        /// Indicates whether the device has been connected.
        /// </summary>
        public bool Connected
        {
            get { return hid.Connected; }
        }

        /// <summary>
        /// File system path to the device.
        /// </summary>
        public string PathName { get; private set; }

        internal HidDevice(string devicePathName, ushort vid, System.Collections.Generic.IEnumerable<ushort> pids, CommunicationProtocolMode protocolMode)
        {
            // The Hid constructor opens and matches the device. When it does not match, this
            // object still exists with Connected false.
            hid = new Hid(devicePathName: devicePathName, vid: vid, pids: pids, protocolMode: protocolMode);
            // Set even when the device did not connect, so the caller can still identify the path.
            PathName = devicePathName;
        }

        /// <summary>
        /// Disconnects from the device.
        /// </summary>
        public void Disconnect()
        {
            hid.Disconnect();
        }

        /// <summary>
        /// File system path to the device. Same as PathName.
        /// </summary>
        public string Address { get { return PathName; } }

        /// <summary>
        /// Attempts to read the next input report from the device.
        /// </summary>
        /// <param name="timeout">milliseconds to wait for the device to send data</param>
        /// <returns>true if succeeds</returns>
        public bool Read(int timeout) { return hid.Read(timeout); }

        /// <summary>
        /// Attempts to write an output report to the device.
        /// </summary>
        /// <param name="data">bytes to send to the device</param>
        /// <returns>true if succeeds</returns>
        public bool Write(byte[] data) { return hid.Write(data); }
    }
}
