/*
 * One selectable choice of an enum setting, pairing a key with a display name. Both are required,
 * and identity rests on the key alone, so Equals and GetHashCode ignore the name.
 */
using System;

namespace X2Sdk.Models
{
    public class EnumSettingEntry
    {
        public string Key
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        internal EnumSettingEntry(string key, string name)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            if (name == null)
                throw new ArgumentNullException("name");

            Key = key;
            Name = name;
        }

        public override bool Equals(object obj)
        {
            var other = obj as EnumSettingEntry;
            // The key comparison is ordinal and case-sensitive.
            return other != null && Key.Equals(other.Key);
        }

        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }
    }
}
