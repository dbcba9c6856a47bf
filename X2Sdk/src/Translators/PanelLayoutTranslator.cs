/*
 * Parses a panel layout into a PanelLayout. The Key texts are taken in document order, and the
 * sensor key, name, column count and font scale come from root attributes. Write always throws.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;

using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Read-only. Reads one /PanelLayout element with a Key child element for each value shown, in
    /// display order.
    /// </summary>
    public class PanelLayoutTranslator : XmlTranslator<PanelLayout>
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override PanelLayout Read(string xml)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            XmlNode root = doc.SelectSingleNode("/PanelLayout");
            var keys = new Collection<string>();
            foreach (XmlNode node in root.SelectNodes("Key"))
                keys.Add(node.InnerText);

            // columnsPerRow is unsigned, so "-1" throws. fontScale goes through StringToDouble and
            // is narrowed to float.
            return new PanelLayout(root.Attributes["sensorKey"].Value, root.Attributes["name"].Value,
                uint.Parse(root.Attributes["columnsPerRow"].Value, CultureInfo.InvariantCulture),
                (float)StringToDouble(root.Attributes["fontScale"].Value), keys);
        }

        public override string Write(PanelLayout obj)
        {
            throw new InvalidOperationException();
        }
    }
}
