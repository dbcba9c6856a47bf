namespace X2Sdk.Devices
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using NLog;
    using X2Sdk.Connections;
    using X2Sdk.Constants;
    using X2Sdk.Interfaces;
    using X2Sdk.Models;
    using X2Sdk.Translators;

    /// <summary>
    /// Represents an X2 device with the interface model connected via either USB or Bluetooth.
    /// </summary>
    public class BaseUnit : IDisposable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly object lockObject = new object();
        private readonly Dictionary<string, Action<byte[]>> asyncFileMap = new Dictionary<string, Action<byte[]>>();
        private readonly Collection<Sensor> sensors = new Collection<Sensor>();
        private readonly ReadOnlyCollection<Sensor> sensorsReadOnly;
        private readonly MeasurementTranslator measurementTranslator = new MeasurementTranslator();
        private readonly SensorSettingsTranslator settingsTranslator = new SensorSettingsTranslator();
        private readonly SensorStateTranslator stateTranslator = new SensorStateTranslator();
        private readonly MetaInfoTranslator metaInfoTranslator = new MetaInfoTranslator();
        private readonly SessionListTranslator sessionListTranslator = new SessionListTranslator();
        private readonly MeasurementSessionTranslator sessionTranslator = new MeasurementSessionTranslator();
        private KeepAlive keepAlive;
        private Action<Measurement> measurementReceived;
        private Action<Sensor> sensorConnected;
        private Action<Sensor> sensorDisconnected;
        private Action<Exception> backgroundException;
        private Action initialized;

        /// <summary>
        /// Initializes a new instance of the BaseUnit class.
        /// </summary>
        /// <param name="connection">The connection used to connect to the hardware BaseUnit.</param>
        public BaseUnit(ISdkConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            this.Connection = connection;
            this.sensorsReadOnly = new ReadOnlyCollection<Sensor>(this.sensors);
            // The map must be filled before FileReceived is subscribed, or a pushed file arriving
            // in between would be dropped as unknown.
            this.InitFileMap();

            this.Connection.FileReceived += this.ConnectionFileReceived;
            this.Connection.Opened += this.ConnectionOpened;
            this.Connection.Closed += this.ConnectionClosed;

            // On an open connection, Initialize runs synchronously on the caller's thread,
            // including up to six metadata reads. Otherwise it runs later on a background thread
            // when Opened fires.
            if (this.Connection.IsOpen)
            {
                this.Initialize();
            }
        }

        /// <summary>
        /// Occurs when a new measurement is received from any sensor currently connected to the
        /// base unit. The callback supplier is responsible of invoking the callback supplier on
        /// the correct thread (ex the h application thread if using MVVM).
        /// </summary>
        public event Action<Measurement> MeasurementReceived
        {
            add { this.measurementReceived += value; }
            remove { this.measurementReceived -= value; }
        }

        /// <summary>
        /// Occurs when a sensor is connected to the base unit. The callback supplier is responsible
        /// of invoking the callback supplier on the correct thread (ex the h application
        /// thread if using MVVM).
        /// </summary>
        public event Action<Sensor> SensorConnected
        {
            add { this.sensorConnected += value; }
            remove { this.sensorConnected -= value; }
        }

        /// <summary>
        /// Occurs when a sensor is disconnected from the base unit. The callback supplier is
        /// responsible of invoking the callback supplier on the correct thread (ex the h
        /// application thread if using MVVM).
        /// </summary>
        public event Action<Sensor> SensorDisconnected
        {
            add { this.sensorDisconnected += value; }
            remove { this.sensorDisconnected -= value; }
        }

        /// <summary>
        /// Occurs when an exception is thrown from a background thread. The callback supplier is
        /// responsible of invoking the callback supplier on the correct thread (ex the h
        /// application thread if using MVVM).
        /// </summary>
        /// <remarks>
        /// Possible exceptions include: <br />IOException
        /// </remarks>
        public event Action<Exception> BackgroundException
        {
            add { this.backgroundException += value; }
            remove { this.backgroundException -= value; }
        }

        /// <summary>
        /// Occurs when the initialization of this class has completed.
        /// </summary>
        public event Action Initialized
        {
            add { this.initialized += value; }
            remove { this.initialized -= value; }
        }

        /// <summary>
        /// Gets the current connection the base unit. If this instance was created with an closed
        /// connection the connection might be opened later and if so this instance will automaticly
        /// start to function normally.
        /// </summary>
        public ISdkConnection Connection { get; private set; }

        /// <summary>
        /// Gets the identity of this base unit. The identity is only available after initialize has
        /// been called.
        /// </summary>
        public Identity Identity { get; private set; }

        /// <summary>
        /// Gets the firmware information of this base unit. The firmware is only available after
        /// initialize has been called.
        /// </summary>
        public Firmware Firmware { get; private set; }

        /// <summary>
        /// Gets a list of all sensors connected to this base unit.
        /// </summary>
        public ReadOnlyCollection<Sensor> Sensors
        {
            get
            {
                lock (this.lockObject)
                {
                    return this.sensorsReadOnly;
                }
            }
        }

        /// <summary>
        /// Gets or sets the settings for all sensors connected to this base unit.
        /// </summary>
        public SensorSettings SensorSettings
        {
            get
            {
                // Every get reads the file from the device again; nothing is cached.
                return this.settingsTranslator.ReadBytes(this.Connection.ReadFile(@"/settings/probesettings.xml"));
            }

            set
            {
                this.Connection.WriteFile(@"/settings/probesettings.xml", this.settingsTranslator.WriteBytes(value));
            }
        }

        /// <summary>
        /// Disconnects from the base unit.
        /// </summary>
        public void Disconnect()
        {
            // The handlers are detached before Close, so the Closed notification caused by this
            // call no longer reaches this instance.
            if (this.keepAlive != null && this.keepAlive.IsRunning)
            {
                this.keepAlive.Stop();
            }

            if (this.Connection != null)
            {
                this.Connection.FileReceived -= this.ConnectionFileReceived;
                this.Connection.Opened -= this.ConnectionOpened;
                this.Connection.Closed -= this.ConnectionClosed;

                this.Connection.Close();
            }
        }

        /// <summary>
        /// Stores the current measurement unless manual mode is off and no measurement have been
        /// done since boot or since the last store command. Note that the hardware will automaticly
        /// store the measurement when the user would press the store key (the banana) if manual
        /// mode is off and one measurement is done.
        /// </summary>
        /// <returns>True if the measurement was stored to the local memory</returns>
        /// <exception cref="IOException">
        /// This method will rethrow any exception that might be encounter from the underlaying
        /// connection.
        /// </exception>
        public bool StoreMeasurement()
        {
            if (this.Connection == null || !this.Connection.IsOpen)
            {
                return false;
            }

            if (this.sensors.Count < 1)
            {
                return false;
            }

            // Storing needs at least one continuous sensor in Ready state. Otherwise false is
            // returned without contacting the device.
            if (!this.sensors.Any(x => x.Type == SensorType.Continuous && x.Status == SensorStatus.Ready))
            {
                return false;
            }

            try
            {
                // The payload is empty; writing to this path is itself the store command.
                this.Connection.WriteFile("/measurement/store", new byte[0], null, 1500L);
            }
            catch (Exception e)
            {
                // Any failure, timeouts included, surfaces as IOException with the original as the
                // inner exception.
                throw new IOException(@"StoreMeasurement failed", e);
            }

            return true;
        }

        /// <summary>
        /// Reads the list of stored sessions from the sessions list file. This will always
        /// reflect the file stored on the base unit.
        /// </summary>
        /// <returns>The list of stored sessions</returns>
        /// <exception cref="IOException">
        /// This method will rethrow any exception that might be encounter from the underlaying
        /// connection.
        /// </exception>
        public SessionList ReadSessionList()
        {
            return this.sessionListTranslator.ReadBytes(this.Connection.ReadFile("/sessions/list.xml"));
        }

        /// <summary>
        /// Reads an measurement session matching the given id from the sessions list file. This
        /// will always reflect the file stored on the base unit.
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <returns>The measurement session matching the given session id</returns>
        /// <exception cref="IOException">
        /// This method will rethrow any exception that might be encounter from the underlaying
        /// connection.
        /// </exception>
        public MeasurementSession ReadSession(string sessionId)
        {
            // The id is inserted into the path verbatim; a null id formats as empty text.
            var filePath = string.Format(@"/sessions/{0}/list.xml", sessionId);
            var data = this.Connection.ReadFile(filePath);
            return this.sessionTranslator.ReadBytes(data);
        }

        /// <summary>
        /// Reads an measurement matching the given ids from the sessions list file. This will
        /// always reflect the file stored on the base unit.
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="measurementId">The measurement id</param>
        /// <returns>The measurement matching the given session id and measurement id</returns>
        /// <exception cref="IOException">
        /// This method will rethrow any exception that might be encounter from the underlaying
        /// connection.
        /// </exception>
        public Measurement ReadMeasurement(string sessionId, string measurementId)
        {
            var filePath = string.Format(@"/sessions/{0}/{1}.xml", sessionId, measurementId);
            return this.measurementTranslator.ReadBytes(this.Connection.ReadFile(filePath));
        }

        /// <summary>
        /// Retrieves a panel layout object from the base unit.
        /// </summary>
        /// <param name="sensorKey">
        /// The sensor key to get the layout for. This value is defined from <see
        /// cref="DeviceConstants"/>.
        /// </param>
        /// <returns>The requested panel layout</returns>
        /// <exception cref="IOException">
        /// This method will rethrow any exception that might be encounter from the underlaying
        /// connection.
        /// </exception>
        public PanelLayout GetPanelLayout(string sensorKey)
        {
            var translator = new PanelLayoutTranslator();
            var filePath = string.Format(@"/layouts/{0}/All.xml", sensorKey);
            return translator.ReadBytes(this.Connection.ReadFile(filePath));
        }

        private void ReadMetaInfo()
        {
            // Only the first entry of each file is used. An empty list throws a non-timeout
            // exception, which Initialize does not retry and answers with Disconnect.
            this.Identity = this.metaInfoTranslator.ReadBytes(this.Connection.ReadFile(@"/meta/BaseUnit/identity.xml")).Identities[0];
            this.Firmware = this.metaInfoTranslator.ReadBytes(this.Connection.ReadFile(@"/meta/BaseUnit/firmware.xml")).Firmwares[0];
        }

        private void InitFileMap()
        {
            // Keys must match pushed file names exactly, case included. Any other pushed file is
            // ignored by ConnectionFileReceived.
            this.asyncFileMap.Add(@"/probestate/probestate.xml", this.OnSensorStateReceived);
            this.asyncFileMap.Add(@"/settings/probesettings.xml", this.OnSensorSettingsReceived);
            this.asyncFileMap.Add(@"/measurement/measurement.xml", this.OnMeasurementReceived);
        }

        private void OnSensorStateReceived(byte[] xmlData)
        {
            var state = this.stateTranslator.ReadBytes(xmlData);

            // Combined keys ending in "Mas", such as "RfMas" or "MamMas", never create a Sensor.
            // The plain "Mas" key is kept.
            if (IsMergedSensor(state.Key))
            {
                // Do nothing
                return;
            }

            log.Debug("{0} is now {1}.", state.Name, state.Status);

            Sensor sensor;
            // Subscribers run while this lock is held. A handler that waits on another thread
            // which takes the same lock would deadlock.
            lock (this.lockObject)
            {
                sensor = this.sensors.FirstOrDefault(s => s.Key == state.Key);

                // A Disconnected state removes a known sensor, any other state updates it, and an
                // unknown key creates a sensor. A Disconnected state for an unknown key changes
                // nothing.
                if (state.Status == SensorStatus.Disconnected && sensor != null)
                {
                    log.Info("Disconnected {0}.", sensor);
                    this.sensors.Remove(sensor);

                    if (this.sensorDisconnected != null)
                    {
                        this.sensorDisconnected(sensor);
                    }
                }
                else if (sensor != null)
                {
                    sensor.UpdateSensorState(state);
                }
                else if (state.Status != SensorStatus.Disconnected)
                {
                    log.Info("Connected {0}.", state.Name);

                    // The Sensor constructor reads the icon and layout from the device. If that
                    // throws, the sensor is not added and the exception goes to
                    // BackgroundException.
                    sensor = new Sensor(this.Connection, state.Key, state.Name, state.Type, state.Status);
                    this.sensors.Add(sensor);

                    if (this.sensorConnected != null)
                    {
                        this.sensorConnected(sensor);
                    }
                }
            }
        }

        private static bool IsMergedSensor(string key)
        {
            // Do not consider MAS only as a merged sensor it might by all MAS like the 20122M IN RADIOGRAPHY mode.
            return key != null && key != "Mas" && key.EndsWith("Mas");
        }

        private void OnSensorSettingsReceived(byte[] xmlData)
        {
            log.Debug("OnSensorSettingsReceived");

            var settings = this.settingsTranslator.ReadBytes(xmlData);

            // Settings for a key not yet in the list are dropped and are not applied when that
            // sensor connects later.
            var sensor = this.sensors.FirstOrDefault(s => s.Key == settings.SensorKey);
            if (sensor == null)
            {
                return;
            }

            sensor.UpdateSensorSettings(settings);

            log.Debug("Settings changed for {0}.", sensor.Name);
        }

        private void OnMeasurementReceived(byte[] xmlData)
        {
            var measurement = this.measurementTranslator.ReadBytes(xmlData);

            log.Debug("Received measurement of id {0} from {1}.", measurement.Id, measurement.SensorName);

            if (this.measurementReceived != null)
            {
                this.measurementReceived(measurement);
            }
        }

        private void Initialize()
        {
            try
            {
                // Six attempts in all (count 0 to 5) with no pause between them. Only
                // TimeoutException is retried, and the sixth timeout is rethrown.
                for (var count = 0; count <= 5; count++)
                {
                    try
                    {
                        this.ReadMetaInfo();
                        break;
                    }
                    catch (TimeoutException)
                    {
                        if (count == 5)
                        {
                            throw;
                        }
                    }
                }

                // The keep-alive is started only after the metadata has been read successfully.
                this.keepAlive = new KeepAlive(this.Connection);
                this.keepAlive.Start(TimeSpan.FromMinutes(2));

                if (this.initialized != null)
                {
                    this.initialized();
                }
            }
            catch (Exception)
            {
                // Any failure, including a throwing Initialized handler, ends in Disconnect and is
                // not reported through BackgroundException.
                this.Disconnect();
            }
        }

        private void ConnectionOpened(ISdkConnection connection)
        {
            // The same handlers may receive events from other connections; those are ignored.
            if (!object.ReferenceEquals(connection, this.Connection))
            {
                return;
            }

            // Attached again after a Close detached it, and removed first so that it is never
            // attached twice.
            this.Connection.FileReceived -= this.ConnectionFileReceived;
            this.Connection.FileReceived += this.ConnectionFileReceived;

            // A background thread lets the Opened handler return at once; Initialized is then
            // raised on this thread.
            new System.Threading.Thread(this.Initialize) { Name = @"InitBaseUnit", IsBackground = true }.Start();
        }

        private void ConnectionClosed(ISdkConnection connection)
        {
            if (!object.ReferenceEquals(connection, this.Connection))
            {
                return;
            }

            if (this.Connection != null)
            {
                // Only FileReceived is detached. Opened stays attached, so reopening the same
                // connection attaches FileReceived and runs Initialize again.
                this.Connection.FileReceived -= this.ConnectionFileReceived;
            }
        }

        private void ConnectionFileReceived(string fileName, byte[] fileData)
        {
            log.Debug("Received file {0}", fileName);

            if (!this.asyncFileMap.ContainsKey(fileName))
            {
                return;
            }

            try
            {
                // Exceptions from the translator or the handler go to BackgroundException and are
                // discarded when nobody subscribes.
                this.asyncFileMap[fileName](fileData);
            }
            catch (Exception e)
            {
                if (this.backgroundException != null)
                {
                    this.backgroundException(e);
                }
            }
        }

        /// <summary>
        /// This method disconnect the connection.
        /// </summary>
        public void Dispose()
        {
            if (this.Connection == null)
            {
                return;
            }

            // Disconnect (keep-alive stopped, handlers detached, connection closed) runs only while
            // open, so a repeated Dispose does nothing more.
            if (this.Connection.IsOpen)
            {
                this.Disconnect();
            }
        }
    }
}
