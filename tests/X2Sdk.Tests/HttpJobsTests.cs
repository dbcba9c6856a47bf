/*
 * Runs the SDK's HTTP jobs against one instrument process, shared by the whole class through
 * IClassFixture. Most tests open an HttpSdkConnection under a BaseUnit through Connect. Some then
 * set the probe to Ready with ConnectSensor to obtain a Sensor. The rest use a bare connection,
 * KeepAlive, UDP discovery, or an internal zip type reached by reflection. Each wait goes through
 * Instrument.Wait, so a missing event fails the test after 10 seconds instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using X2Sdk.Connections;
using X2Sdk.Devices;
using X2Sdk.Discovery;
using X2Sdk.Exceptions;
using X2Sdk.Interfaces;
using X2Sdk.Models;
using Xunit;

namespace X2Sdk.Tests
{
    /// <summary>
    /// The SDK's jobs over HTTP against the instrument stand-in.
    /// </summary>
    public class HttpJobsTests : IClassFixture<Instrument>
    {
        /// <summary>
        /// One instance for every test here, so files written and measurements stored by one test
        /// remain in the instrument for the others.
        /// </summary>
        private readonly Instrument instrument;

        public HttpJobsTests(Instrument instrument)
        {
            this.instrument = instrument;
        }

        private BaseUnit Connect()
        {
            var connection = new HttpSdkConnection(instrument.Uri);
            var unit = new BaseUnit(connection);
            var initialized = new TaskCompletionSource<bool>();
            // Subscribed before Open, so initialization that completes during Open still completes
            // the task.
            unit.Initialized += () => initialized.TrySetResult(true);
            connection.Open(instrument.Dispatcher);
            Instrument.Wait(initialized);
            return unit;
        }

        private Sensor ConnectSensor(BaseUnit unit)
        {
            var connected = new TaskCompletionSource<Sensor>();
            // The handler is attached before the control call that makes the unit report its probe
            // as Ready.
            unit.SensorConnected += s => connected.TrySetResult(s);
            instrument.Control("/_control/probe?status=Ready");
            return Instrument.Wait(connected);
        }

        [Fact]
        public void ConnectReadsIdentityAndFirmware()
        {
            BaseUnit unit = Connect();
            Assert.True(unit.Connection.IsOpen);
            Assert.Equal("Base Unit 1042", unit.Identity.Name);
            Assert.Equal("1042", unit.Identity.SerialNumber);
            Assert.Equal("Core", unit.Firmware.Name);
            Assert.Equal(4, unit.Firmware.PcInterfaceGeneration);
            unit.Disconnect();
        }

        [Fact]
        public void ProbeStateConnectsSensor()
        {
            BaseUnit unit = Connect();
            Sensor sensor = ConnectSensor(unit);
            Assert.Equal("Rf", sensor.Key);
            Assert.Equal(SensorType.Continuous, sensor.Type);
            Assert.Equal(SensorStatus.Ready, sensor.Status);
            Assert.Equal(4, sensor.Icon.Width);
            Assert.Equal("All", sensor.PanelLayout.Name);
            // The Sensor raised by the event is the very object that the unit keeps as its one
            // sensor.
            Assert.Same(sensor, unit.Sensors.Single());
            unit.Disconnect();
        }

        [Fact]
        public void ChangedSettingIsWrittenAndReadBack()
        {
            BaseUnit unit = Connect();
            Sensor sensor = ConnectSensor(unit);
            var pushed = new TaskCompletionSource<SensorSettings>();
            // Completes on the sensor's first property change, capturing its settings at that
            // moment.
            sensor.PropertyChanged += (s, e) => pushed.TrySetResult(sensor.Settings);

            // The settings are read, edited locally and then assigned back; the assignment is what
            // writes them to the unit.
            SensorSettings settings = unit.SensorSettings;
            Assert.Equal(0.5, settings.RangeSetting("Delay").Value);
            settings.RangeSetting("Delay").Value = 1.2;
            settings.EnumSetting("Quality").Value = settings.EnumSetting("Quality").Entries[2];
            unit.SensorSettings = settings;

            Assert.Equal(settings, unit.SensorSettings);
            Assert.Equal(settings, Instrument.Wait(pushed));
            Assert.Equal("RQR 9", unit.SensorSettings.EnumSetting("Quality").Value.Name);
            unit.Disconnect();
        }

        [Fact]
        public void LiveMeasurementIsReceivedAndStored()
        {
            BaseUnit unit = Connect();
            ConnectSensor(unit);
            var received = new TaskCompletionSource<Measurement>();
            unit.MeasurementReceived += m => received.TrySetResult(m);

            instrument.Control("/_control/measure?Dose=2.50%20mGy");
            Measurement measurement = Instrument.Wait(received);
            Assert.Equal("Rf", measurement.SensorKey);
            Assert.Equal(2.5m, measurement["Dose"].ScaledValue.Value);
            Assert.Equal("mGy", measurement["Dose"].ScaledValue.Unit);

            Assert.True(unit.StoreMeasurement());
            // Takes the key of the last session in the list and checks that the stored
            // measurement's id is the last one in it.
            MeasurementSession session = unit.ReadSession(unit.ReadSessionList().Last().Key);
            Assert.Equal(measurement.Id, session.Measurements.Last());
            unit.Disconnect();
        }

        [Fact]
        public void ReadsSessionListSessionAndMeasurement()
        {
            BaseUnit unit = Connect();
            SessionList sessions = unit.ReadSessionList();
            Assert.Equal("1", sessions[0].Key);
            // Session keys map to start times; the first session is "1" and starts 4 March 2024 at
            // 09:15.
            Assert.Equal(new DateTime(2024, 3, 4, 9, 15, 0), sessions[0].Value);

            MeasurementSession session = unit.ReadSession("1");
            Assert.Equal("RF", session.SensorName);
            Measurement measurement = unit.ReadMeasurement("1", session.Measurements[0]);

            Assert.Equal(MeasurementType.Single, measurement.Type);
            Assert.Equal(7u, measurement.BaseUnitContext.SessionIndex);
            Assert.Equal("Base Unit 1042", measurement.Metadata["BaseUnit"].Text);
            Assert.Equal(1.254m, measurement["Dose"].ScaledValue.Value);
            Waveform waveform = measurement["DoseRate"].Waveform;
            Assert.Equal(new[] { 0f, 3.1f, 12.4f, 12.6f, 12.5f, 4.2f, 0f }, waveform.Samples);
            Assert.Equal(1000f, waveform.SampleRate);
            Assert.Equal(0.001f, waveform.TimeInfo.Resolution);
            // Kvp carries no scaled value, only an error whose text is checked next.
            Assert.False(measurement["Kvp"].ScaledValue.HasValue);
            Assert.Equal("Too low signal", measurement["Kvp"].Error.Text);
            Assert.Null(measurement.DebugMetadata);
            // A second read of the same measurement yields a separate object that Equals still
            // accepts.
            Assert.True(measurement.Equals(unit.ReadMeasurement("1", session.Measurements[0])));
            unit.Disconnect();
        }

        [Fact]
        public void ReadsPanelLayout()
        {
            BaseUnit unit = Connect();
            PanelLayout layout = unit.GetPanelLayout("Rf");
            Assert.Equal(2u, layout.ColumnsPerRow);
            Assert.Equal(1.5f, layout.FontScale);
            Assert.Equal(new[] { "Dose", "DoseRate", "Kvp", "ExposureTime" }, layout.Keys);
            unit.Disconnect();
        }

        [Fact]
        public void RawFilesAreWrittenAndReadWithProgress()
        {
            var connection = new HttpSdkConnection(instrument.Uri);
            // The connection is opened without a BaseUnit, so only the raw file calls are
            // exercised.
            connection.Open(instrument.Dispatcher);
            var progress = new BlockingCollection<string>();
            // Progress may be reported on another thread; the BlockingCollection lets the test
            // wait for each report.
            FileProgressEventHandler report = (name, done, max) => progress.Add($"{name} {done}/{max}");
            byte[] data = Encoding.UTF8.GetBytes("raw file");

            connection.WriteFile("/raw/test.bin", data, report);
            Assert.Equal(data, connection.ReadFile("/raw/test.bin", report));

            // Evaluated lazily when Assert.Equal enumerates it; each TryTake waits up to 5 seconds
            // and yields null on timeout, so a missing report shows up as a mismatch. Writing the
            // 8 bytes of "raw file" reports 0/8 and then 8/8, and the read reports 0/100 and then
            // 100/100.
            var seen = Enumerable.Range(0, 4).Select(i => progress.TryTake(out string p, 5000) ? p : null);
            Assert.Equal(new[] { "/raw/test.bin 0/8", "/raw/test.bin 8/8", "/raw/test.bin 0/100", "/raw/test.bin 100/100" }, seen);
            connection.Close();
        }

        [Fact]
        public void KeepAliveIsWrittenUntilStopped()
        {
            var connection = new HttpSdkConnection(instrument.Uri);
            connection.Open(instrument.Dispatcher);
            var keepAlive = new KeepAlive(connection);
            // Started with 6 seconds, which the thread writes as <KeepAlive>6</KeepAlive>.
            keepAlive.Start(TimeSpan.FromSeconds(6));
            // Written by the keep-alive thread soon after Start (the file is missing until then); a loaded machine
            // may take longer than a moment.
            string written = null;
            // Polls every 100 ms for up to 10 seconds; a FileException while the file does not yet
            // exist is ignored, and the loop stops once the expected text is read.
            for (var deadline = DateTime.UtcNow.AddSeconds(10); written != "<KeepAlive>6</KeepAlive>" && DateTime.UtcNow < deadline; System.Threading.Thread.Sleep(100))
            {
                try
                {
                    written = Encoding.UTF8.GetString(connection.ReadFile("/keepalive.xml"));
                }
                catch (FileException)
                {
                }
            }
            Assert.Equal("<KeepAlive>6</KeepAlive>", written);
            keepAlive.Stop();
            // After Stop the file holds -1 instead of the interval.
            Assert.Equal("<KeepAlive>-1</KeepAlive>", Encoding.UTF8.GetString(connection.ReadFile("/keepalive.xml")));
            connection.Close();
        }

        [Fact]
        public void CloseWithoutOpenOrAfterFailedOpen()
        {
            var neverOpened = new HttpSdkConnection(instrument.Uri);
            // Close on a never-opened connection, even with a Closed handler attached, must not
            // throw.
            neverOpened.Closed += c => { };
            neverOpened.Close();

            // Nothing listens on loopback port 1, so Open throws ConnectionException; Close
            // afterwards must not throw and leaves IsOpen false.
            var failed = new HttpSdkConnection(new Uri("http://127.0.0.1:1"));
            Assert.Throws<ConnectionException>(() => failed.Open(instrument.Dispatcher));
            failed.Close();
            Assert.False(failed.IsOpen);
        }

        [Fact]
        public void DisconnectClosesConnection()
        {
            BaseUnit unit = Connect();
            var closed = new TaskCompletionSource<ISdkConnection>();
            unit.Connection.Closed += c => closed.TrySetResult(c);
            unit.Disconnect();
            Assert.Same(unit.Connection, Instrument.Wait(closed));
            Assert.False(unit.Connection.IsOpen);
        }

        [Fact]
        public void DiscoveryFindsUnitOnThisMachine()
        {
            var discovery = new HttpBaseUnitDiscovery();
            var finished = new TaskCompletionSource<ReadOnlyCollection<IDiscoveredBaseUnit>>();
            discovery.SearchFinished += units => finished.TrySetResult(units);
            // The HTTP-only instrument answers discovery on UDP port 2014, as its constructor
            // arranges, so this machine's unit is found.
            discovery.StartSearch(instrument.Dispatcher);

            var unit = (HttpDiscoveredBaseUnit)Assert.Single(Instrument.Wait(finished));
            Assert.Equal("Base Unit 1042", unit.Name);
            // The unit's address must be one of this host's own addresses.
            Assert.Contains(unit.Address, Dns.GetHostAddresses(Dns.GetHostName()));
        }

        [Fact]
        public void ZipArchiveKeepsContentType()
        {
            // ZipArchive is not public, so its type is looked up by full name in the SDK assembly
            // and driven by reflection.
            Type zip = typeof(HttpSdkConnection).Assembly.GetType("X2Sdk.Communication.Utils.ZipArchive");
            var stream = new MemoryStream();
            // Disposing the archive before ToArray makes sure everything it writes on closing is
            // in the bytes that Package reads.
            using (var archive = (IDisposable)Activator.CreateInstance(zip, stream))
                zip.GetMethod("AddFile", new[] { typeof(byte[]), typeof(string), typeof(string) }).Invoke(archive, new object[] { new byte[] { 1 }, "image/png", "icon.png" });
            // Package.Open parses the bytes as an Open Packaging Conventions archive, whose part
            // content types must include image/png for /icon.png.
            using (Package package = Package.Open(new MemoryStream(stream.ToArray())))
                Assert.Equal("image/png", package.GetPart(new Uri("/icon.png", UriKind.Relative)).ContentType);
        }
    }
}
