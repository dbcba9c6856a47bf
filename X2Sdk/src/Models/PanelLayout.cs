/*
 * Describes a display layout for a sensor: a name, how many columns each row holds, a font scale
 * and an ordered list of keys. The strings and the key list are checked for null at construction,
 * and the numbers are stored as given. Equality checks every field, comparing the font scale
 * within a tolerance.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace X2Sdk.Models
{
    public class PanelLayout
    {
        public string SensorKey
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public uint ColumnsPerRow
        {
            get;
            private set;
        }

        public float FontScale
        {
            get;
            private set;
        }

        public ReadOnlyCollection<string> Keys
        {
            get;
            private set;
        }

        internal PanelLayout(string sensorKey, string name, uint columnsPerRow, float fontScale, Collection<string> keys)
        {
            if (sensorKey == null)
                throw new ArgumentNullException("sensorKey");
            if (name == null)
                throw new ArgumentNullException("name");
            if (keys == null || keys.Contains(null))
                throw new ArgumentNullException("keys");

            SensorKey = sensorKey;
            Name = name;
            ColumnsPerRow = columnsPerRow;
            FontScale = fontScale;
            Keys = new ReadOnlyCollection<string>(keys);
        }

        public override bool Equals(object obj)
        {
            var other = obj as PanelLayout;
            if (other == null)
                return false;

            // Scales that differ by less than 1e-6 count as equal, so 1.0 and 1.0000005 match.
            const double eps = 1e-6;

            bool sensorKeyEq = SensorKey.Equals(other.SensorKey);
            bool nameEq = Name.Equals(other.Name);
            bool colEq = ColumnsPerRow == other.ColumnsPerRow;
            bool scaleEq = Math.Abs(FontScale - other.FontScale) < eps;
            // Key order matters: the same keys in a different order are not equal.
            bool allKeysEq = Keys.SequenceEqual(other.Keys);

            return sensorKeyEq && nameEq && colEq && scaleEq && allKeysEq;
        }

        public override int GetHashCode()
        {
            int accu = SensorKey.GetHashCode();
            // XORs each key's hash into the sensor key's hash, so order is ignored and a key
            // listed twice cancels itself out.
            return Keys.Aggregate(accu, (current, key) => current ^ key.GetHashCode());
        }
    }
}
