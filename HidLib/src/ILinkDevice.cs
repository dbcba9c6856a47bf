namespace HidLib
{
    /// <summary>
    /// A link to a device that exchanges reports, over USB HID or Bluetooth.
    /// </summary>
    public interface ILinkDevice
    {
        ushort VendorId { get; }
        ushort ProductId { get; }
        byte[] InputReportBuffer { get; }
        short InputReportByteLength { get; }
        short OutputReportByteLength { get; }
        bool Connected { get; }
        string Address { get; }

        void Disconnect();
        bool Read(int timeout);
        bool Write(byte[] data);
    }
}
