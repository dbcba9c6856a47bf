/*
 * A setting whose value must be one of a fixed list of entries. The overridden Value setter
 * rejects anything outside that list before the base setter stores it and raises the change event.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace X2Sdk.Models
{
    public class EnumSetting : SettingBase<EnumSettingEntry>
    {
        public ReadOnlyCollection<EnumSettingEntry> Entries
        {
            get;
            private set;
        }

        public override EnumSettingEntry Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                // Membership uses EnumSettingEntry.Equals, which compares keys only, so an entry
                // with a matching key but a different name is accepted. A null value is never
                // found in the null-free list, so it fails here with ArgumentException.
                if (!Entries.Contains(value))
                    throw new ArgumentException("value is not in the list of entries.");

                base.Value = value;
            }
        }

        internal EnumSetting(string key, string name, EnumSettingEntry value, Collection<EnumSettingEntry> entries)
            : base(key, name)
        {
            if (entries == null || entries.Contains(null))
                throw new ArgumentNullException("entries");

            // Entries must be assigned before Value, because the Value setter checks against it.
            Entries = new ReadOnlyCollection<EnumSettingEntry>(entries);
            Value = value;
        }

        public override bool Equals(object obj)
        {
            var other = obj as EnumSetting;
            if (other == null)
                return false;

            bool keyEq = Key.Equals(other.Key);
            bool valEq = Value.Equals(other.Value);
            bool entriesEq = Entries.SequenceEqual(other.Entries);

            return keyEq && valEq && entriesEq;
        }

        public override int GetHashCode()
        {
            return Key.GetHashCode() ^ Value.GetHashCode();
        }
    }
}
