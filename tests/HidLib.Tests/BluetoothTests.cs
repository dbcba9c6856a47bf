/*
 * Exercises BthDeviceManager against the frame instrument: radio detection, discovery, connect, a
 * report round trip, a read timeout, concurrent listing, disconnect and stop. xUnit builds a new
 * class instance per test, so each test gets its own manager, which Dispose releases. Scan and
 * Connect turn manager events into TaskCompletionSources and block on them through
 * Instrument.Wait, so each helper returns only after its event has fired. The base unit's name
 * carries the frame port, which ties the scan to the instrument this collection shares.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HidLib.Bth;
using X2Sdk.Tests;
using Xunit;

namespace HidLib.Tests
{
    /// <summary>
    /// HidLib's Bluetooth jobs over the simulated radio (stubs/InTheHand) against the frame instrument.
    /// </summary>
    [Collection("Frames")]
    public class BluetoothTests : System.IDisposable
    {
        /// <summary>
        /// Supplied by the "Frames" collection, so all classes in it use the same instrument.
        /// </summary>
        private readonly FrameInstrument instrument;
        private readonly BthDeviceManager manager = new BthDeviceManager();

        public BluetoothTests(FrameInstrument instrument)
        {
            this.instrument = instrument;
        }

        public void Dispose()
        {
            manager.Dispose();
        }

        /// <summary>
        /// Includes the frame port, so the scan matches only the unit served by this instrument.
        /// </summary>
        private string Name => "X2 Base Unit – " + instrument.FramePort;

        private void Scan()
        {
            var found = new TaskCompletionSource<bool>();
            // The handler checks on every change, and TrySetResult ignores later repeats once the
            // name has appeared.
            manager.BaseunitsChanged += (s, e) => { if (manager.BaseunitNames.Contains(Name)) found.TrySetResult(true); };
            manager.Start();
            manager.StartDiscovery();
            Instrument.Wait(found);
        }

        private BthDevice Connect()
        {
            Scan();
            // Discovery is stopped before ConnectAddr is called, so only the connect attempt is
            // running.
            manager.StopDiscovery();
            var connected = new TaskCompletionSource<BthDevice>();
            var attemptEnded = new TaskCompletionSource<bool>();
            manager.DeviceConnected += (s, e) => connected.TrySetResult((BthDevice)e.LinkDevice);
            // Completes when Connecting turns false, which marks the end of the attempt.
            manager.ConnectingChanged += (s, e) => { if (!manager.Connecting) attemptEnded.TrySetResult(true); };
            // The address comes from the scanned name, so the connect targets the same unit the
            // scan found.
            manager.ConnectAddr(manager.GetMacAddr(Name), false);
            BthDevice device = Instrument.Wait(connected);
            // The connect thread goes on after DeviceConnected. Ended after Dispose, it would register the unit
            // again, hooked to this manager, in the list that all managers share, and the next test's connect
            // would report to this one.
            Instrument.Wait(attemptEnded);
            return device;
        }

        [Fact]
        public void StartFindsRadio()
        {
            var changed = new TaskCompletionSource<bool>();
            // Completes with Capable as it stands at the first capability change.
            manager.CapabilityChanged += (s, e) => changed.TrySetResult(manager.Capable);
            manager.Start();
            Assert.True(Instrument.Wait(changed));
        }

        [Fact]
        public void ScanFindsBaseUnit()
        {
            Scan();
            Assert.Equal(new[] { Name }, manager.BaseunitNames);
            Assert.Matches("^[0-9A-F]{12}$", manager.GetMacAddr(Name));
        }

        [Fact]
        public void ConnectAddrConnectsBaseUnit()
        {
            BthDevice device = Connect();
            Assert.True(manager.Connected);
            Assert.Same(device, manager.Baseunit);
            Assert.Equal(manager.GetMacAddr(Name), device.Address);
        }

        [Fact]
        public void HostReadyIsAnsweredByDeviceReady()
        {
            BthDevice device = Connect();
            Assert.True(device.Write(new byte[] { 0, 0, 0, 2, 0x02, 0x09 })); // HostReady (521)
            Assert.True(device.Read(5000));
            // The Bluetooth input buffer is 1025 bytes, against 65 over USB.
            Assert.Equal(1025, device.InputReportBuffer.Length);
            Assert.Equal(new byte[] { 0x03, 0x04 }, device.InputReportBuffer.Skip(5).Take(2)); // DeviceReady (772)
        }

        [Fact]
        public void ReadTimesOutWhileBaseUnitIsSilent()
        {
            BthDevice device = Connect();
            // The read runs on another task so the test can bound it at 5 s even if the timeout
            // were ignored.
            Task<bool> read = Task.Run(() => device.Read(500));
            Assert.True(read.Wait(5000), "Read ignored its timeout");
            Assert.False(read.Result);
            // After the silent read fails, the link must still carry a request and its answer.
            Assert.True(device.Write(new byte[] { 0, 0, 0, 2, 0x02, 0x09 })); // HostReady
            Assert.True(device.Read(5000));
            Assert.Equal(new byte[] { 0x03, 0x04 }, device.InputReportBuffer.Skip(5).Take(2));
        }

        [Fact]
        public void UnitsAreListedWhileConnectsAddThem()
        {
            manager.Start();
            // Makes 50 connects to made-up addresses, and each is expected to end in
            // ConnectionCanceled.
            var canceled = new CountdownEvent(50);
            manager.ConnectionCanceled += (s, e) => canceled.Signal();
            for (int i = 0; i < 50; i++)
                manager.ConnectAddr("0000000000" + i.ToString("X2"), false);
            // Lists the units repeatedly while the connects add entries, so enumeration runs
            // alongside insertion until all 50 are canceled.
            Task listing = Task.Run(() => { while (!canceled.IsSet) manager.BaseunitNames.ToList(); });
            Assert.True(canceled.Wait(20000));
            listing.Wait();
            // Every attempted address ends up listed, even though each connect was canceled.
            Assert.Equal(50, manager.BaseunitNames.Count);
        }

        [Fact]
        public void DisconnectAndStopEndLinkAndBluetooth()
        {
            BthDevice device = Connect();
            var disconnected = new TaskCompletionSource<BthDevice>();
            manager.DeviceDisconnected += (s, e) => disconnected.TrySetResult((BthDevice)e.LinkDevice);
            // Disconnect returns true, and the event reports the same device object that Connect
            // returned.
            Assert.True(manager.Disconnect());
            Assert.Same(device, Instrument.Wait(disconnected));
            Assert.False(device.Connected);

            // Stop must clear both Active and Capable.
            manager.Stop();
            Assert.False(manager.Active);
            Assert.False(manager.Capable);
        }
    }
}
