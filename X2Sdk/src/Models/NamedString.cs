/*
 * Pairs a name with a text, both required, and gives value equality over the pair; Metadata builds
 * on it.
 */
using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents a named string.
    /// </summary>
    public class NamedString
    {
        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the text.
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// Rejecting nulls here lets Equals and GetHashCode use both fields without checks.
        /// </summary>
        internal NamedString(string name, string text)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            this.Name = name;
            this.Text = text;
        }

        /// <summary>
        /// Any NamedString, including a Metadata, is compared on Name and Text only.
        /// </summary>
        public override bool Equals(object obj)
        {
            var namedString = obj as NamedString;
            if (namedString == null)
            {
                return false;
            }

            bool n = namedString.Name == this.Name;
            bool t = namedString.Text == this.Text;

            return n && t;
        }

        public override int GetHashCode()
        {
            // XOR of the two string hashes, so equal pairs give equal hashes.
            return this.Name.GetHashCode() ^ this.Text.GetHashCode();
        }
    }
}
