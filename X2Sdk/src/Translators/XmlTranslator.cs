using System;
using System.Text;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Provides a mechanism for translating an object of arbitrary type into XML, and vice versa.
    /// </summary>
    /// <typeparam name="T">The type of the object to serialize.</typeparam>
    public abstract class XmlTranslator<T>
    {
        /// <summary>
        /// Gets a <see cref="bool"/> value, indicating whether the translator is able to translate
        /// xml into objects.
        /// </summary>
        public abstract bool CanRead { get; }

        /// <summary>
        /// Gets a <see cref="bool"/> value, indicating whether the translator is able to translate
        /// objects into XML.
        /// </summary>
        public abstract bool CanWrite { get; }

        /// <summary>
        /// Translates an XML formatted string into an object of type <typeparamref name="T"/>.
        /// </summary>
        /// <param name="xml">The xml containing the object.</param>
        /// <returns>The object contained in the xml string.</returns>
        public abstract T Read(string xml);

        /// <summary>
        /// Translates an object of type <typeparamref name="T"/> into an XML formatted string.
        /// </summary>
        /// <param name="obj">The object to serialize into an XML formatted string.</param>
        /// <returns>The XML encoded object.</returns>
        public abstract string Write(T obj);

        /// <summary>
        /// Translates an XML formatted byte array into an object of type <typeparamref name="T"/>.
        /// </summary>
        /// <param name="xml">The xml containing the object.</param>
        /// <returns>The object contained in the xml string.</returns>
        public T ReadBytes(byte[] xml)
        {
            // Bytes are always decoded as UTF-8 without regard to any encoding declared in the
            // XML. A byte order mark at the start is dropped.
            return Read(utf8.GetString(xml).TrimStart('\uFEFF'));
        }

        /// <summary>
        /// Translates an object of type <typeparamref name="T"/> into an XML formatted byte array.
        /// </summary>
        /// <param name="obj">The object to serialize into an XML formatted byte array.</param>
        /// <returns>The XML encoded object in a byte array.</returns>
        public byte[] WriteBytes(T obj)
        {
            // Output is UTF-8. The Encoding.UTF8 instance writes no BOM from GetBytes.
            return utf8.GetBytes(Write(obj));
        }

        /// <summary>
        /// Invariant culture fixes the decimal point as '.' whatever the thread culture. Under
        /// current-culture rules, 1.5 could come out as "1,5".
        /// </summary>
        protected string DoubleToString(double value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Must stay symmetric with DoubleToString. It throws FormatException on text that does not
        /// parse, and ArgumentNullException on null.
        /// </summary>
        protected double StringToDouble(string value)
        {
            return Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        private readonly Encoding utf8 = Encoding.UTF8;
    }
}
