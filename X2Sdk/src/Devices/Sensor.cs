namespace X2Sdk.Devices
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using NLog;
    using X2Sdk.Constants;
    using X2Sdk.Interfaces;
    using X2Sdk.Models;
    using X2Sdk.Translators;

    /// <summary>
    /// Represents a sensor connected to a base unit.
    /// </summary>
    public class Sensor : INotifyPropertyChanged
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Indicates that the settings on this sensor has changed.
        /// </summary>
        public const string SettingsPropertyName = "Settings";

        /// <summary>
        /// Indicates that the status on this sensor has changed.
        /// </summary>
        public const string StatusPropertyName = "Status";

        private PropertyChangedEventHandler propertyChanged;

        /// <summary>
        /// Construction reads the icon and panel layout from the device synchronously. Any read or
        /// parse failure propagates, and no Sensor exists.
        /// </summary>
        internal Sensor(ISdkConnection connection, string key, string name, SensorType type, SensorStatus status)
        {
            if (connection == null) { throw new ArgumentNullException(@"connection"); }
            if (key == null) { throw new ArgumentNullException(@"key"); }
            if (name == null) { throw new ArgumentNullException(@"name"); }

            this.Key = key;
            this.Name = name;
            this.Type = type;
            this.Status = status;

            this.ReadMetaFiles(connection);

            this.ReadPanelLayout(connection);
        }

        /// <summary>
        /// Occurs when the status changed or when the settings where changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { this.propertyChanged += value; }
            remove { this.propertyChanged -= value; }
        }

        /// <summary>
        /// Gets the key of the sensor. Key is an unique identifier for sensors, see <see
        /// cref="DeviceConstants"/> for list of predefined keys.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Gets the type of the sensor.
        /// </summary>
        public SensorType Type { get; private set; }

        /// <summary>
        /// Gets the status of the sensor.
        /// </summary>
        public SensorStatus Status { get; private set; }

        /// <summary>
        /// Gets the settings of the sensor.
        /// </summary>
        public SensorSettings Settings { get; private set; }

        /// <summary>
        /// Gets the specific protocol name for the sensor. See <see cref="DeviceConstants"/> for
        /// list of predefined values.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the icon used by the sensor.
        /// </summary>
        public Bitmap Icon { get; private set; }

        /// <summary>
        /// Gets the layout for the panels used by the sensor.
        /// </summary>
        public PanelLayout PanelLayout { get; private set; }

        /// <summary>
        /// Updates the sensor state. This method is called by Base unit to keep the sensor in sync.
        /// </summary>
        /// <param name="state"></param>
        internal void UpdateSensorState(SensorState state)
        {
            // A state for another key means the caller passed the wrong sensor; it is rejected
            // rather than applied.
            if (this.Key != state.Key)
            {
                throw new ArgumentException(string.Format("State is for sensor key \"{0}\" and not \"{1}\" as expected.", state.Key, this.Key));
            }

            // An unchanged status raises no event, so the Status notification fires only on a real
            // change.
            if (this.Status == state.Status)
            {
                return;
            }

            this.Status = state.Status;

            log.Debug("Status of {0} changed to {1}.", this.Name, this.Status);

            this.OnPropertyChanged(StatusPropertyName);
        }

        internal void UpdateSensorSettings(SensorSettings settings)
        {
            if (this.Key != settings.SensorKey)
            {
                throw new ArgumentException(string.Format("Settings is for sensor key \"{0}\" and not \"{1}\" as expected.", settings.SensorKey, this.Key));
            }

            // Settings are always replaced and announced, even when identical to the previous
            // ones.
            this.Settings = settings;

            log.Debug("Updated settings of {0}.", this.Name);

            this.OnPropertyChanged(SettingsPropertyName);
        }

        private void ReadMetaFiles(ISdkConnection connection)
        {
            // The path comes from the key; key "Rf" reads "/icons/Rf.png".
            var image = connection.ReadFile(string.Format("/icons/{0}.png", this.Key));

            var memoryStream = new MemoryStream(image);

            // A Bitmap built from a stream needs that stream for its whole lifetime, so the
            // MemoryStream is left open.
            this.Icon = new Bitmap(memoryStream);
        }

        private void ReadPanelLayout(ISdkConnection connection)
        {
            var translator = new PanelLayoutTranslator();
            // Key "Ct" gives "/layouts/Ct/All.xml", the same file BaseUnit.GetPanelLayout reads
            // for that key.
            var filePath = string.Format(@"/layouts/{0}/All.xml", this.Key);
            this.PanelLayout = translator.ReadBytes(connection.ReadFile(filePath));
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (this.propertyChanged != null)
            {
                // Raised on whichever thread delivered the update; UI subscribers have to marshal
                // it themselves.
                this.propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Gets the name of the sensor..
        /// </summary>
        /// <returns>Name of the sensor</returns>
        public override string ToString()
        {
            return this.Name;
        }
    }
}
