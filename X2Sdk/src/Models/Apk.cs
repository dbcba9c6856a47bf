using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents an APK installed on a base unit.
    /// </summary>
    public class Apk
    {
        /// <summary>
        /// Gets the package name.
        /// </summary>
        public string Package { get; private set; }

        /// <summary>
        /// Gets the version identifier.
        /// </summary>
        public int VersionCode { get; private set; }

        /// <summary>
        /// Gets the version string.
        /// </summary>
        public string VersionName { get; private set; }

        /// <summary>
        /// Gets the PC interface generation.
        /// </summary>
        public int InterfaceGeneration { get; private set; }

        /// <summary>
        /// Package and version name must not be null, because Equals and GetHashCode call methods
        /// on them without null checks.
        /// </summary>
        internal Apk(string package, int versionCode, string versionName, int interfaceGeneration)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            if (versionName == null)
            {
                throw new ArgumentNullException("versionName");
            }

            this.Package = package;
            this.VersionCode = versionCode;
            this.VersionName = versionName;
            this.InterfaceGeneration = interfaceGeneration;
        }

        public override bool Equals(object obj)
        {
            var apk = obj as Apk;
            if (apk == null)
            {
                return false;
            }

            bool p = this.Package.Equals(apk.Package);
            bool c = this.VersionCode == apk.VersionCode;
            bool n = this.VersionName.Equals(apk.VersionName);
            bool pc = this.InterfaceGeneration == apk.InterfaceGeneration;

            return p && c && n && pc;
        }

        public override int GetHashCode()
        {
            // The hash uses only package and version code. That is enough, because objects that
            // are equal always share these fields.
            return this.Package.GetHashCode() ^
                this.VersionCode;
        }
    }
}
