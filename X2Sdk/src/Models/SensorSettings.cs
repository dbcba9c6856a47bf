/*
 * Groups a sensor's settings by kind (boolean, enum and range) together with an ordered list of
 * key strings. Lookups by key scan the matching list, and each Has method is just that lookup
 * compared with null. Equality checks the sensor key and all four lists in order. The hash depends
 * only on the sensor key and the key strings.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace X2Sdk.Models
{
    public class SensorSettings
    {
        public string SensorKey
        {
            get;
            private set;
        }

        public ReadOnlyCollection<string> Keys
        {
            get;
            private set;
        }

        public ReadOnlyCollection<BooleanSetting> BooleanSettings
        {
            get;
            private set;
        }

        public ReadOnlyCollection<EnumSetting> EnumSettings
        {
            get;
            private set;
        }

        public ReadOnlyCollection<RangeSetting> RangeSettings
        {
            get;
            private set;
        }

        internal SensorSettings(string sensorKey,
                                Collection<string> keys,
                                Collection<BooleanSetting> booleanSettings,
                                Collection<EnumSetting> enumSettings,
                                Collection<RangeSetting> rangeSettings)
        {
            if (sensorKey == null)
                throw new ArgumentNullException("sensorKey");
            // Only the key strings are checked for null elements; the three setting lists are
            // checked only for being null themselves.
            if (keys == null || keys.Contains(null))
                throw new ArgumentNullException("keys");
            if (booleanSettings == null)
                throw new ArgumentNullException("booleanSettings");
            if (enumSettings == null)
                throw new ArgumentNullException("enumSettings");
            if (rangeSettings == null)
                throw new ArgumentNullException("rangeSettings");

            SensorKey = sensorKey;
            Keys = new ReadOnlyCollection<string>(keys);
            BooleanSettings = new ReadOnlyCollection<BooleanSetting>(booleanSettings);
            EnumSettings = new ReadOnlyCollection<EnumSetting>(enumSettings);
            RangeSettings = new ReadOnlyCollection<RangeSetting>(rangeSettings);
        }

        public bool HasBooleanSetting(string key)
        {
            // Uses the same lookup, so duplicate keys make this throw as well rather than return
            // true.
            return BooleanSetting(key) != null;
        }

        public BooleanSetting BooleanSetting(string key)
        {
            // SingleOrDefault returns null when no setting has the key and throws
            // InvalidOperationException when two or more share it. The key comparison is ordinal.
            return BooleanSettings.SingleOrDefault(t => t.Key == key);
        }

        public bool HasEnumSetting(string key)
        {
            return EnumSetting(key) != null;
        }

        public EnumSetting EnumSetting(string key)
        {
            return EnumSettings.SingleOrDefault(t => t.Key == key);
        }

        public bool HasRangeSetting(string key)
        {
            return RangeSetting(key) != null;
        }

        public RangeSetting RangeSetting(string key)
        {
            return RangeSettings.SingleOrDefault(t => t.Key == key);
        }

        public override bool Equals(object obj)
        {
            var other = obj as SensorSettings;

            if (other == null)
                return false;

            bool sensorKeyEq = SensorKey.Equals(other.SensorKey);
            bool keysEq = Keys.SequenceEqual(other.Keys);
            // Each list is compared using its elements' Equals, which for the setting types
            // compares key, value and, where present, entries or bounds.
            bool boolEq = BooleanSettings.SequenceEqual(other.BooleanSettings);
            bool enumEq = EnumSettings.SequenceEqual(other.EnumSettings);
            bool rangeEq = RangeSettings.SequenceEqual(other.RangeSettings);

            return sensorKeyEq && keysEq && boolEq && enumEq && rangeEq;
        }

        public override int GetHashCode()
        {
            int accu = SensorKey.GetHashCode();
            // Keys listed twice XOR to zero; for example, keys a, a give just the sensor key's
            // hash.
            return Keys.Aggregate(accu, (current, key) => current ^ key.GetHashCode());
        }
    }
}
