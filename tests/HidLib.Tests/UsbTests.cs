using System.Linq;
using System.Threading.Tasks;
using X2Sdk.Tests;
using Xunit;

namespace HidLib.Tests
{
    /// <summary>
    /// HidLib's USB jobs: its Windows calls reach the native stand-in (stubs/usb, mapped by HidLib.dll.config),
    /// which presents the frame instrument's base unit as a HID device. HidWindow needs a display (xvfb-run).
    /// </summary>
    [Collection("Frames")]
    public class UsbTests
    {
        private const ushort Vid = 0x24D9;
        private static readonly ushort[] Pids = { 0x09CE };

        private static HidDevice Start(HidDeviceManager manager)
        {
            var connected = new TaskCompletionSource<HidDevice>();
            manager.DeviceConnected += (s, e) => connected.TrySetResult((HidDevice)e.LinkDevice);
            manager.Start();
            return Instrument.Wait(connected);
        }

        [Fact]
        public void StartFindsBaseUnit()
        {
            using (var manager = new HidDeviceManager(Vid, Pids))
            {
                HidDevice device = Start(manager);
                Assert.Equal(Vid, device.VendorId);
                Assert.Equal(Pids[0], device.ProductId);
                Assert.Equal(65, device.InputReportByteLength);
                Assert.Same(device, manager.ConnectedDevices[device.Address]);
            }
        }

        [Fact]
        public void RemovalAndArrivalAreReported()
        {
            using (var manager = new HidDeviceManager(Vid, Pids))
            {
                string path = Start(manager).PathName;
                var removed = new TaskCompletionSource<ILinkDevice>();
                manager.DeviceDisconnected += (s, e) => removed.TrySetResult(e.LinkDevice);
                Instrument.DeviceChange(manager, false, path);
                Assert.False(Instrument.Wait(removed).Connected);
                Assert.Empty(manager.ConnectedDevices);

                var arrived = new TaskCompletionSource<ILinkDevice>();
                manager.DeviceConnected += (s, e) => arrived.TrySetResult(e.LinkDevice);
                Instrument.DeviceChange(manager, true, path);
                Assert.True(Instrument.Wait(arrived).Connected);
                Assert.Single(manager.ConnectedDevices);
            }
        }

        [Fact]
        public void ReportIsWrittenAndAnswerRead()
        {
            using (var manager = new HidDeviceManager(Vid, Pids))
            {
                HidDevice device = Start(manager);
                // HostReady: frame counter 0, reserved, data length 2, command 521.
                Assert.True(device.Write(new byte[] { 0, 0, 0, 2, 0x02, 0x09 }));
                Assert.True(device.Read(2000));
                // Report id 0, frame info, reserved, data length 2, event DeviceReady (772), padding.
                Assert.Equal(65, device.InputReportBuffer.Length);
                Assert.Equal(new byte[] { 0, 0, 0, 0, 2, 0x03, 0x04, 0 }, device.InputReportBuffer.Take(8));
            }
        }

        [Fact]
        public void ReadFailsWhenUnitDropsLink()
        {
            using (var manager = new HidDeviceManager(Vid, Pids))
            {
                HidDevice device = Start(manager);
                // SetAck (538) every 1 s, then HostReady: DeviceReady asks for an ack, and the unit
                // drops the link when none answers within 1 s.
                Assert.True(device.Write(new byte[] { 0, 0, 0, 4, 0x02, 0x1A, 0, 1 }));
                Assert.True(device.Read(2000));
                Assert.True(device.Write(new byte[] { 0, 0, 0, 2, 0x02, 0x09 }));
                Assert.True(device.Read(2000));
                Assert.False(device.Read(5000));
            }
        }
    }
}
