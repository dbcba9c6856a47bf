/*
 * Drives the SDK over USB against the shared frame instrument, running one test at a time with the
 * other Frames tests. Each test gets the UsbConnectionManager singleton on the instrument's
 * dispatcher. Plug then takes the device already listed, reports its removal and arrival to the
 * manager's private HidDeviceManager, and returns the fresh connection offered through
 * ConnectionAvailable. Open and Connect build on Plug. Tests check how connections are offered and
 * withdrawn, the Opened and Closed events, identity, file transfers with progress, and a pushed
 * measurement.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Threading;
using HidLib;
using X2Sdk.Connections;
using X2Sdk.Devices;
using X2Sdk.Interfaces;
using X2Sdk.Models;
using Xunit;

namespace X2Sdk.Tests
{
    /// <summary>
    /// The SDK's jobs over USB: HidLib's Windows calls reach the native stand-in (stubs/usb), which
    /// passes the reports to the frame instrument. UsbConnectionManager's HidWindow needs a display
    /// (xvfb-run).
    /// </summary>
    [Collection("Frames")]
    public class UsbTests
    {
        private readonly FrameInstrument instrument;

        public UsbTests(FrameInstrument instrument)
        {
            this.instrument = instrument;
        }

        /// <summary>
        /// The manager, first made on the instrument's dispatcher thread, so that its events reach a
        /// dispatcher that runs.
        /// </summary>
        private UsbConnectionManager Manager()
        {
            var made = new TaskCompletionSource<UsbConnectionManager>();
            // Instance is first read on the dispatcher thread, and the result is carried back
            // through the TaskCompletionSource.
            instrument.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => made.SetResult(UsbConnectionManager.Instance)));
            return Instrument.Wait(made);
        }

        /// <summary>
        /// Unplugs the base unit and plugs it in again, as Windows tells the manager's window, and
        /// returns the connection that ConnectionAvailable offers (a closed connection cannot reopen).
        /// </summary>
        private UsbSdkConnection Plug()
        {
            UsbConnectionManager manager = Manager();
            // The HidDeviceManager sits in a private field, read by reflection so device-change
            // messages can be fed to it directly.
            var devices = (HidDeviceManager)typeof(UsbConnectionManager).GetField("deviceManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            // Single fails unless exactly one connection is listed; its address is the device path
            // used for both messages.
            string path = manager.AvailableConnections.Single().Address;
            var available = new TaskCompletionSource<UsbSdkConnection>();
            Action<UsbSdkConnection> offered = c => available.TrySetResult(c);
            manager.ConnectionAvailable += offered;
            // Removal comes before arrival for the same path, so the old connection is withdrawn
            // and a new one is offered.
            Instrument.DeviceChange(devices, false, path);
            Instrument.DeviceChange(devices, true, path);
            Instrument.Wait(available);
            manager.ConnectionAvailable -= offered;
            // The task is already complete after Wait, so Result does not block.
            return available.Task.Result;
        }

        private UsbSdkConnection Open()
        {
            UsbSdkConnection connection = Plug();
            connection.Open(instrument.Dispatcher);
            return connection;
        }

        private BaseUnit Connect()
        {
            UsbSdkConnection connection = Plug();
            var unit = new BaseUnit(connection);
            var initialized = new TaskCompletionSource<bool>();
            unit.Initialized += () => initialized.TrySetResult(true);
            connection.Open(instrument.Dispatcher);
            Instrument.Wait(initialized);
            return unit;
        }

        [Fact]
        public void PluggedBaseUnitIsOffered()
        {
            UsbConnectionManager manager = Manager();
            UsbSdkConnection before = manager.AvailableConnections.Single();
            var unavailable = new TaskCompletionSource<UsbSdkConnection>();
            manager.ConnectionUnavailable += c => unavailable.TrySetResult(c);

            UsbSdkConnection connection = Plug();
            Assert.Same(before, Instrument.Wait(unavailable));
            // After the replug, the list holds only the new connection.
            Assert.Same(connection, manager.AvailableConnections.Single());
            Assert.Contains("vid_24d9&pid_09ce", connection.Address);
        }

        [Fact]
        public void OpenHandshakesAndCloseCloses()
        {
            UsbSdkConnection connection = Plug();
            var opened = new TaskCompletionSource<ISdkConnection>();
            var closed = new TaskCompletionSource<ISdkConnection>();
            connection.Opened += c => opened.TrySetResult(c);
            connection.Closed += c => closed.TrySetResult(c);

            connection.Open(instrument.Dispatcher);
            // IsOpen is already true when Open returns; the Opened event is then awaited
            // separately.
            Assert.True(connection.IsOpen);
            Assert.Same(connection, Instrument.Wait(opened));
            connection.Close();
            Assert.Same(connection, Instrument.Wait(closed));
            Assert.False(connection.IsOpen);
        }

        [Fact]
        public void ConnectReadsIdentityAndFirmware()
        {
            BaseUnit unit = Connect();
            Assert.Equal("Base Unit 1042", unit.Identity.Name);
            Assert.Equal("1042", unit.Identity.SerialNumber);
            Assert.Equal("Core", unit.Firmware.Name);
            Assert.Equal(4, unit.Firmware.PcInterfaceGeneration);
            unit.Disconnect();
        }

        [Fact]
        public void ReadsFileOfManyFrames()
        {
            UsbSdkConnection connection = Open();
            byte[] expected = new WebClient().DownloadData(new Uri(instrument.Uri, "/sessions/1/a17c03e2.xml"));
            // At 58 file bytes per report, a file longer than 580 bytes needs more than ten
            // reports.
            Assert.True(expected.Length > 10 * 58);
            Assert.Equal(expected, connection.ReadFile("/sessions/1/a17c03e2.xml"));
            connection.Close();
        }

        [Fact]
        public void ReadsFileWithProgress()
        {
            UsbSdkConnection connection = Open();
            var progress = new BlockingCollection<string>();
            // The read may produce many progress reports, so the loop below drains them until the
            // final one.
            int length = connection.ReadFile("/sessions/1/a17c03e2.xml", (name, done, max) => progress.Add($"{name} {done}/{max}")).Length;

            string seen;
            // Each TryTake waits up to 5 seconds, so a stalled stream fails with "no progress"
            // before the final length/length report arrives.
            do
                Assert.True(progress.TryTake(out seen, 5000), "no progress");
            while (seen != $"/sessions/1/a17c03e2.xml {length}/{length}");
            connection.Close();
        }

        [Fact]
        public void WritesFileWithProgress()
        {
            UsbSdkConnection connection = Open();
            var progress = new BlockingCollection<string>();
            byte[] data = Enumerable.Range(0, 150).Select(i => (byte)i).ToArray();

            // 58 bytes of file data fit in one 65-byte report.
            connection.WriteFile("/raw/usb.bin", data, (name, done, max) => progress.Add($"{name} {done}/{max}"));
            // 150 bytes at 58 per report give progress of 58, 116 and then 150, with 34 bytes in
            // the last report.
            var seen = Enumerable.Range(0, 3).Select(i => progress.TryTake(out string p, 5000) ? p : null);
            Assert.Equal(new[] { "/raw/usb.bin 58/150", "/raw/usb.bin 116/150", "/raw/usb.bin 150/150" }, seen);
            // Fetching the file back over HTTP confirms the instrument stored exactly the bytes
            // written over USB.
            Assert.Equal(data, new WebClient().DownloadData(new Uri(instrument.Uri, "/raw/usb.bin")));
            connection.Close();
        }

        [Fact]
        public void PushedMeasurementIsReceived()
        {
            BaseUnit unit = Connect();
            var connected = new TaskCompletionSource<Sensor>();
            unit.SensorConnected += s => connected.TrySetResult(s);
            instrument.Control("/_control/probe?status=Ready");
            Instrument.Wait(connected);

            var received = new TaskCompletionSource<Measurement>();
            unit.MeasurementReceived += m => received.TrySetResult(m);
            instrument.Control("/_control/measure?Dose=3.75%20mGy");
            Measurement measurement = Instrument.Wait(received);
            Assert.Equal("Rf", measurement.SensorKey);
            Assert.Equal(3.75m, measurement["Dose"].ScaledValue.Value);
            unit.Disconnect();
        }
    }
}
