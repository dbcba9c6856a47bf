using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents an item. An item is sometimes referred to as record.
    /// </summary>
    public class MeasurementItem
    {
        /// <summary>
        /// Gets the item key.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Gets the item name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the scaled value.
        /// </summary>
        public MeasuredValue ScaledValue { get; private set; }

        /// <summary>
        /// Gets the unscaled value.
        /// </summary>
        public MeasuredValue UnscaledValue { get; private set; }

        /// <summary>
        /// Gets the item meta data.
        /// </summary>
        public Metadata Metadata { get; private set; }

        /// <summary>
        /// Gets the waveform, or null if there is no waveform.
        /// </summary>
        public Waveform Waveform { get; private set; }

        /// <summary>
        /// Gets the item error, or null if there is no error.
        /// </summary>
        public NamedString Error { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance has waveform.
        /// </summary>
        /// <value><c>true</c> if this instance has waveform; otherwise, <c>false</c>.</value>
        public bool HasWaveform
        {
            get
            {
                return this.Waveform != null;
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
        /// Key, name, both values and metadata are required, because Equals and GetHashCode use
        /// them without null checks.
        /// </summary>
        internal MeasurementItem(string key, string name, MeasuredValue scaledValue, MeasuredValue unscaledValue, Metadata metadata, Waveform waveform = null, NamedString error = null)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (scaledValue == null)
            {
                throw new ArgumentNullException("scaledValue");
            }

            if (unscaledValue == null)
            {
                throw new ArgumentNullException("unscaledValue");
            }

            if (metadata == null)
            {
                throw new ArgumentNullException("metadata");
            }

            this.Key = key;
            this.Name = name;
            this.ScaledValue = scaledValue;
            this.UnscaledValue = unscaledValue;
            this.Metadata = metadata;
            this.Waveform = waveform;
            this.Error = error;
        }

        public override bool Equals(object obj)
        {
            var item = obj as MeasurementItem;
            if (item == null)
            {
                return false;
            }

            bool k = item.Key == this.Key;
            bool n = item.Name == this.Name;
            bool s = item.ScaledValue.Equals(this.ScaledValue);
            bool u = item.UnscaledValue.Equals(this.UnscaledValue);
            bool m = item.Metadata.Equals(this.Metadata);
            bool w = item.Waveform == null ? this.Waveform == null : item.Waveform.Equals(this.Waveform);
            bool e = item.Error == null ? this.Error == null : item.Error.Equals(this.Error);

            return k && n && s && u && m && w && e;
        }

        public override int GetHashCode()
        {
            // The hash uses key and scaled value, both of which equal items share.
            return this.Key.GetHashCode() ^ this.ScaledValue.GetHashCode();
        }
    }
}
