/*
 * Holds one firmware component's name, version code, version name and optional PC interface
 * generation, with value equality over all four fields.
 */
using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents an installed firmware component.
    /// </summary>
    public class Firmware
    {
        /// <summary>
        /// Gets the firmware name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the version identifier.
        /// </summary>
        public string VersionCode { get; private set; }

        /// <summary>
        /// Gets the version string.
        /// </summary>
        public string VersionName { get; private set; }

        /// <summary>
        /// Gets the PC interface generation. Available for the firmware core only.
        /// </summary>
        public int? PcInterfaceGeneration { get; private set; }

        /// <summary>
        /// Name, version code and version name are required; the interface generation defaults to
        /// null when omitted.
        /// </summary>
        internal Firmware(string name, string versionCode, string versionName, int? pcInterfaceGeneration = null)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (versionCode == null)
            {
                throw new ArgumentNullException("versionCode");
            }

            if (versionName == null)
            {
                throw new ArgumentNullException("versionName");
            }

            this.Name = name;
            this.VersionCode = versionCode;
            this.VersionName = versionName;
            this.PcInterfaceGeneration = pcInterfaceGeneration;
        }

        /// <summary>
        /// Any non-Firmware or null argument gives false; otherwise all four fields must match.
        /// </summary>
        public override bool Equals(object obj)
        {
            var firmware = obj as Firmware;
            if (firmware == null)
            {
                return false;
            }

            bool i = firmware.Name.Equals(this.Name);
            bool c = firmware.VersionCode.Equals(this.VersionCode);
            bool n = firmware.VersionName.Equals(this.VersionName);
            // Lifted comparison on int?: two nulls are equal, null against a value is not.
            bool pc = firmware.PcInterfaceGeneration == this.PcInterfaceGeneration;

            return i && c && n && pc;
        }

        /// <summary>
        /// Hashes only Name and VersionCode, both also compared in Equals, so equal instances share
        /// a hash; instances differing only in VersionName or generation collide.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Name.GetHashCode() ^
                this.VersionCode.GetHashCode();
        }
    }
}
