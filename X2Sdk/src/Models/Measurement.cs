using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents a measurement.
    /// </summary>
    public class Measurement : IEnumerable<MeasurementItem>
    {
        /// <summary>
        /// Gets the measurement identifier.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Gets the date and time of the measurement.
        /// </summary>
        public DateTime DateTime { get; private set; }

        /// <summary>
        /// Gets the measurement type.
        /// </summary>
        public MeasurementType Type { get; private set; }

        /// <summary>
        /// Gets the sensor key.
        /// </summary>
        public string SensorKey { get; private set; }

        /// <summary>
        /// Gets the sensor name.
        /// </summary>
        public string SensorName { get; private set; }

        /// <summary>
        /// Gets the measurement meta data.
        /// </summary>
        public Metadata Metadata { get; private set; }

        /// <summary>
        /// Gets the measurement Debug meta data.
        /// </summary>
        public Metadata DebugMetadata { get; private set; }

        /// <summary>
        /// Gets the measurement settings.
        /// </summary>
        public ReadOnlyCollection<NamedString> Settings { get; private set; }

        /// <summary>
        /// Gets the items. An items collection is sometimes referred to as record.
        /// </summary>
        public ReadOnlyCollection<MeasurementItem> Items { get; private set; }

        /// <summary>
        /// Gets the base unit context, or null if this information is not available.
        /// </summary>
        public BaseUnitContext BaseUnitContext { get; private set; }

        /// <summary>
        /// Gets measurement error, or null if there is no error.
        /// </summary>
        public NamedString Error { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance has a base unit context.
        /// </summary>
        /// <value><c>true</c> if this instance has base unit context; otherwise, <c>false</c>.</value>
        public bool HasBaseUnitContext 
        {
            get
            {
                return this.BaseUnitContext != null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has an error.
        /// </summary>
        /// <value><c>true</c> if this instance has error; otherwise, <c>false</c>.</value>
        public bool HasError
        {
            get
            {
                return this.Error != null;
            }
        }

        /// <summary>
        /// Gets the specified MeasurementItem by its key.
        /// </summary>
        /// <param name="key">The key to search for.</param>
        /// <returns>The MeasurementItem for the specified key or null if the measurement doesn't contain the specfied MeasurementItem.</returns>
        public MeasurementItem this[string key]
        {
            get
            {
                // Returns the first item with the key, so if keys repeat, the later items cannot
                // be reached here.
                return this.Items.FirstOrDefault(t => t.Key == key);
            }
        }

        /// <summary>
        /// Context, error and debug metadata may be null. The settings and items collections may be
        /// empty but must not contain null entries.
        /// </summary>
        internal Measurement(string id, DateTime dateTime, MeasurementType type, string sensorKey, string sensorName, Metadata metadata, Metadata debugMetadata, Collection<NamedString> settings, Collection<MeasurementItem> items, BaseUnitContext baseUnitContext = null, NamedString error = null)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            if (sensorKey == null)
            {
                throw new ArgumentNullException("sensorKey");
            }

            if (sensorName == null)
            {
                throw new ArgumentNullException("sensorName");
            }

            if (metadata == null)
            {
                throw new ArgumentNullException("metadata");
            }

            if (settings == null || settings.Contains(null))
            {
                throw new ArgumentNullException("settings");
            }

            if (items == null || items.Contains(null))
            {
                throw new ArgumentNullException("items");
            }

            this.Id = id;
            this.DateTime = dateTime;
            this.Type = type;
            this.SensorKey = sensorKey;
            this.SensorName = sensorName;
            this.Metadata = metadata;
            this.DebugMetadata = debugMetadata;
            // The read-only collections wrap the caller's collections rather than copying them.
            // Changes the caller makes later will show through.
            this.Settings = new ReadOnlyCollection<NamedString>(settings);
            this.Items = new ReadOnlyCollection<MeasurementItem>(items);
            this.BaseUnitContext = baseUnitContext;
            this.Error = error;
        }

        public IEnumerator<MeasurementItem> GetEnumerator()
        {
            return this.Items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public override bool Equals(object obj)
        {
            var meas = obj as Measurement;
            if (meas == null)
            {
                return false;
            }

            bool i = meas.Id == this.Id;
            bool d = meas.DateTime.Equals(this.DateTime);
            bool t = meas.Type == this.Type;
            bool skey = meas.SensorKey == this.SensorKey;
            bool sName = meas.SensorName == this.SensorName;
            bool md = meas.Metadata.Equals(this.Metadata);
            // DebugMetadata can be null; two null values are equal.
            bool dmd = meas.DebugMetadata == null ? this.DebugMetadata == null : meas.DebugMetadata.Equals(this.DebugMetadata);
            // Settings and items compare in order, so the same entries in another order are not
            // equal.
            bool s = Enumerable.SequenceEqual<NamedString>(meas.Settings, this.Settings);
            bool item = Enumerable.SequenceEqual<MeasurementItem>(meas.Items, this.Items);
            bool bc = meas.BaseUnitContext == null ? this.BaseUnitContext == null : meas.BaseUnitContext.Equals(this.BaseUnitContext);
            bool e = meas.Error == null ? this.Error == null : meas.Error.Equals(this.Error);

            return i && d && t && skey && sName && md && dmd && s && item && bc && e;
        }

        public override int GetHashCode()
        {
            // The hash uses only Id, which equal measurements always share.
            return this.Id.GetHashCode();
        }
    }
}
