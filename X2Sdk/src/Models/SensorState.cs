/*
 * Immutable snapshot of a sensor's key, name, type and status. The two strings must be non-null,
 * and equality needs all four fields to match.
 */
using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Provides information about a sensor's state.
    /// </summary>
    public class SensorState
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

        public SensorType Type
        {
            get;
            private set;
        }

        public SensorStatus Status
        {
            get;
            private set;
        }

        internal SensorState(string key, string name, SensorType type, SensorStatus status)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            if (name == null)
                throw new ArgumentNullException("name");

            Key = key;
            Name = name;
            Type = type;
            Status = status;
        }

        public override bool Equals(object obj)
        {
            var other = obj as SensorState;
            if (other == null)
                return false;

            bool keyEq = Key.Equals(other.Key);
            bool nameEq = Name.Equals(other.Name);
            // Type and status are compared through their own Equals, so a change in either makes
            // two states with the same key unequal.
            bool typeEq = Type.Equals(other.Type);
            bool statusEq = Status.Equals(other.Status);

            return keyEq && nameEq && typeEq && statusEq;
        }

        public override int GetHashCode()
        {
            // Only the key feeds the hash, so states that differ just in name or status share a
            // hash, and Equals then tells them apart.
            return Key.GetHashCode();
        }
    }
}
