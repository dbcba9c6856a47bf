/*
 * Parses a MetaInfo document into identity, APK and firmware collections, each in document order.
 * No element kind is required, so a MetaInfo root with none of them gives three empty collections.
 * An APK's versionCode is parsed as an int, while a firmware's versionCode is kept as text. Write
 * always throws, matching CanWrite.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;

using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Read-only. Reads identity.xml and firmware.xml alike: a /MetaInfo root holding any number of
    /// Identity, Apk and Firmware elements, each with its fields as attributes.
    /// </summary>
    public class MetaInfoTranslator : XmlTranslator<MetaInfo>
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override MetaInfo Read(string xml)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            var identities = new Collection<Identity>();
            // These are absolute paths, so only direct children of a MetaInfo root count; a
            // document with another root gives empty collections rather than an error.
            foreach (XmlNode node in doc.SelectNodes("/MetaInfo/Identity"))
            {
                identities.Add(new Identity(node.Attributes["name"].Value, node.Attributes["articleNumber"].Value,
                    node.Attributes["serialNumber"].Value, node.Attributes["uniqueId"].Value));
            }

            var apks = new Collection<Apk>();
            foreach (XmlNode node in doc.SelectNodes("/MetaInfo/Apk"))
            {
                // versionCode and interfaceGeneration must be integers in the invariant culture,
                // such as "42"; "4.2" makes int.Parse throw a FormatException.
                apks.Add(new Apk(node.Attributes["package"].Value,
                    int.Parse(node.Attributes["versionCode"].Value, CultureInfo.InvariantCulture),
                    node.Attributes["versionName"].Value,
                    int.Parse(node.Attributes["interfaceGeneration"].Value, CultureInfo.InvariantCulture)));
            }

            var firmwares = new Collection<Firmware>();
            foreach (XmlNode node in doc.SelectNodes("/MetaInfo/Firmware"))
            {
                // The generation is given for the firmware core only.
                XmlAttribute generation = node.Attributes["pcInterfaceGeneration"];
                // When the generation attribute is present, it must parse as an integer.
                firmwares.Add(new Firmware(node.Attributes["name"].Value, node.Attributes["versionCode"].Value,
                    node.Attributes["versionName"].Value,
                    generation == null ? (int?)null : int.Parse(generation.Value, CultureInfo.InvariantCulture)));
            }

            return new MetaInfo(identities, apks, firmwares);
        }

        public override string Write(MetaInfo obj)
        {
            throw new InvalidOperationException();
        }
    }
}
