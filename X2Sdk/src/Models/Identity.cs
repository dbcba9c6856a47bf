/*
 * Describes a base unit by name, article number, serial number and unique identifier, all
 * required, with equality over all four and hashing on the identifier alone.
 */
using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents base unit identity.
    /// </summary>
    public class Identity
    {
        /// <summary>
        /// Gets the base unit name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the base unit article number.
        /// </summary>
        public string ArticleNumber { get; private set; }

        /// <summary>
        /// Gets the base unit serial number.
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Gets the base unit unique identifier.
        /// </summary>
        public string UniqueId { get; private set; }

        /// <summary>
        /// A null in any field throws ArgumentNullException naming that parameter, so Equals and
        /// GetHashCode can use the fields without checks.
        /// </summary>
        internal Identity(string name, string articleNumber, string serialNumber, string uniqueId)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (articleNumber == null)
            {
                throw new ArgumentNullException("articleNumber");
            }

            if (serialNumber == null)
            {
                throw new ArgumentNullException("serialNumber");
            }

            if (uniqueId == null)
            {
                throw new ArgumentNullException("uniqueId");
            }

            this.Name = name;
            this.ArticleNumber = articleNumber;
            this.SerialNumber = serialNumber;
            this.UniqueId = uniqueId;
        }

        /// <summary>
        /// Two identities are equal only when all four strings match exactly; the null check also
        /// rejects objects of other types.
        /// </summary>
        public override bool Equals(object obj)
        {
            var identity = obj as Identity;
            if (identity == null)
            {
                return false;
            }

            bool n = identity.Name.Equals(this.Name);
            bool a = identity.ArticleNumber.Equals(this.ArticleNumber);
            bool s = identity.SerialNumber.Equals(this.SerialNumber);
            bool u = identity.UniqueId.Equals(this.UniqueId);

            return n && a && s && u;
        }

        /// <summary>
        /// Equals requires matching UniqueId, so equal identities always hash alike; identities
        /// sharing a UniqueId but differing elsewhere hash alike yet compare unequal.
        /// </summary>
        public override int GetHashCode()
        {
            return this.UniqueId.GetHashCode();
        }
    }
}
