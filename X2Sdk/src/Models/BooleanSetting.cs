/*
 * A setting that holds a single bool. Two instances are equal when both key and value match, while
 * the hash uses only the key, so changing the value does not change the hash.
 */
using System;

namespace X2Sdk.Models
{
    public class BooleanSetting : SettingBase<bool>
    {
        internal BooleanSetting(string key, string name, bool value)
            : base(key, name)
        {
            Value = value;
        }

        public override bool Equals(object obj)
        {
            var other = obj as BooleanSetting;
            return other != null && Key.Equals(other.Key) && Value == other.Value;
        }

        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }
    }
}
