/*
 * Holds three read-only lists of identities, APKs and firmwares. Each list is rejected at
 * construction if it is null or holds a null element. Equality compares the three lists element by
 * element and in order, using each element's own Equals.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace X2Sdk.Models
{
    public class MetaInfo
    {
        public ReadOnlyCollection<Identity> Identities
        {
            get;
            private set;
        }

        public ReadOnlyCollection<Apk> Apks
        {
            get;
            private set;
        }

        public ReadOnlyCollection<Firmware> Firmwares
        {
            get;
            private set;
        }

        internal MetaInfo(Collection<Identity> identities, Collection<Apk> apks, Collection<Firmware> firmwares)
        {
            if (identities == null || identities.Contains(null))
                throw new ArgumentNullException("identities");
            if (apks == null || apks.Contains(null))
                throw new ArgumentNullException("apks");
            if (firmwares == null || firmwares.Contains(null))
                throw new ArgumentNullException("firmwares");

            // ReadOnlyCollection wraps the given collection rather than copying it, so the lists
            // are read-only only to outside callers.
            Identities = new ReadOnlyCollection<Identity>(identities);
            Apks = new ReadOnlyCollection<Apk>(apks);
            Firmwares = new ReadOnlyCollection<Firmware>(firmwares);
        }

        public override bool Equals(object obj)
        {
            var other = obj as MetaInfo;
            if (other == null)
                return false;

            bool id = Identities.SequenceEqual(other.Identities);
            bool apk = Apks.SequenceEqual(other.Apks);
            bool fw = Firmwares.SequenceEqual(other.Firmwares);

            return id && apk && fw;
        }

        public override int GetHashCode()
        {
            // The hash mixes only the three counts. For example, 2, 1 and 3 elements give 2 ^ 1 ^
            // 3 = 0, so lists that are equal in order always share a hash.
            return Identities.Count ^ Apks.Count ^ Firmwares.Count;
        }
    }
}
