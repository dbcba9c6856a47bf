/*
 * Connects to a base unit over Bluetooth and checks it against the shared frame instrument.
 * Connect gets the manager singleton on the instrument's dispatcher and scans until the unit named
 * after the frame port appears. It then creates a connection from that name, wraps it in a
 * BaseUnit and opens it until Initialized fires. Tests then check identity and firmware, a
 * multi-frame file read compared with the same file fetched over HTTP, and a measurement the
 * instrument is told to push. Dispose disconnects whatever unit the test made.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Threading;
using X2Sdk.Connections;
using X2Sdk.Devices;
using X2Sdk.Models;
using Xunit;

namespace X2Sdk.Tests
{
    /// <summary>
    /// The SDK's jobs over Bluetooth (HidLib.Bth on the simulated radio of stubs/InTheHand) against the
    /// frame instrument.
    /// </summary>
    [Collection("Frames")]
    public class BluetoothTests : IDisposable
    {
        private readonly FrameInstrument instrument;
        private BaseUnit unit;

        public BluetoothTests(FrameInstrument instrument)
        {
            this.instrument = instrument;
        }

        public void Dispose()
        {
            unit?.Disconnect();
        }

        /// <summary>
        /// The manager raises its events on the dispatcher of the thread that first touches it:
        /// touched here on the instrument's dispatcher.
        /// </summary>
        private BtConnectionManager Manager()
        {
            var manager = new TaskCompletionSource<BtConnectionManager>();
            // Instance is read inside the dispatcher callback, so the manager is first touched on
            // that thread; the TaskCompletionSource carries it back, and Wait fails the test after
            // 10 seconds if the callback never runs.
            instrument.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => manager.SetResult(BtConnectionManager.Instance)));
            return Instrument.Wait(manager);
        }

        private void Connect()
        {
            BtConnectionManager manager = Manager();
            // The frame port picks out this process's unit: for example, port 40123 gives "X2 Base
            // Unit – 40123".
            string name = "X2 Base Unit – " + instrument.FramePort;
            var found = new TaskCompletionSource<bool>();
            // A finished search that lacks the name leaves the wait pending, and TrySetResult
            // ignores any finish after the first match.
            Action onFound = () => { if (manager.BaseUnitNames.Contains(name)) found.TrySetResult(true); };
            manager.SearchFinished += onFound;
            manager.StartBt();
            manager.StartScan();
            Instrument.Wait(found);
            manager.SearchFinished -= onFound;

            var available = new TaskCompletionSource<UsbSdkConnection>();
            Action<UsbSdkConnection> onAvailable = c => available.TrySetResult(c);
            manager.ConnectionAvailable += onAvailable;
            Assert.True(manager.TryCreateConnection(name));
            // The event hands over a UsbSdkConnection; IsType asserts that the offered object is
            // really a BtSdkConnection and returns it typed.
            var connection = Assert.IsType<BtSdkConnection>(Instrument.Wait(available));
            manager.ConnectionAvailable -= onAvailable;

            unit = new BaseUnit(connection);
            var initialized = new TaskCompletionSource<bool>();
            // Subscribed before Open, so an Initialized raised while opening is not missed.
            unit.Initialized += () => initialized.TrySetResult(true);
            connection.Open(instrument.Dispatcher);
            Instrument.Wait(initialized);
        }

        [Fact]
        public void ConnectReadsIdentityAndFirmware()
        {
            Connect();
            Assert.True(unit.Connection.IsOpen);
            Assert.Equal("1042", unit.Identity.SerialNumber);
            Assert.Equal("Core", unit.Firmware.Name);
        }

        [Fact]
        public void ReadsMultiFrameFile()
        {
            Connect();
            const string name = "/sessions/1/a17c03e2.xml";
            // The same file fetched over HTTP from the same instrument gives the bytes the frame
            // read must reproduce.
            byte[] file = new WebClient().DownloadData(new Uri(instrument.Uri, name));
            Assert.True(file.Length > 1018); // more than one 1024-byte frame's data
            Assert.Equal(file, unit.Connection.ReadFile(name));
        }

        [Fact]
        public void PushedMeasurementIsReceived()
        {
            Connect();
            var connected = new TaskCompletionSource<Sensor>();
            // Handlers are attached before each control call, so the event cannot fire before
            // anyone listens.
            unit.SensorConnected += s => connected.TrySetResult(s);
            instrument.Control("/_control/probe?status=Ready");
            Instrument.Wait(connected);
            var received = new TaskCompletionSource<Measurement>();
            unit.MeasurementReceived += m => received.TrySetResult(m);

            instrument.Control("/_control/measure?Dose=2.50%20mGy");
            // "%20" is a space in the query, so the unit measures "2.50 mGy" and the scaled value
            // is 2.5.
            Assert.Equal(2.5m, Instrument.Wait(received)["Dose"].ScaledValue.Value);
        }
    }
}
