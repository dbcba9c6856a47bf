/*
 * Parses measurement XML into a Measurement. Read loads the document, collects Setting and Item
 * children in document order, then builds the Measurement from the root's attributes and optional
 * parts. ReadItem, ReadValue, ReadMetadata and ReadError each turn one element into a model
 * object, with numbers read in the invariant culture. A missing required attribute gives null from
 * Attributes, so reading its Value throws a NullReferenceException.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml;

using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Read-only. Reads one /Measurement element: optional BaseUnitContext and Error, a Metadata
    /// tree, optional DebugMetadata, Setting elements and Item elements. An Item holds ScaledValue
    /// and UnscaledValue (no value attribute means no value), a Metadata tree, and optionally a
    /// Waveform (space separated Samples, optional TimeInfo) and an Error.
    /// </summary>
    public class MeasurementTranslator : XmlTranslator<Measurement>
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override Measurement Read(string xml)
        {
            var doc = new XmlDocument();
            // With no resolver, DTDs and external entities named in the text are not fetched.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            // This is null when the root element is not Measurement, and the SelectNodes call that
            // follows then throws.
            XmlNode root = doc.SelectSingleNode("/Measurement");

            var settings = new Collection<NamedString>();
            foreach (XmlNode node in root.SelectNodes("Setting"))
                settings.Add(ReadNamedString(node));

            var items = new Collection<MeasurementItem>();
            foreach (XmlNode node in root.SelectNodes("Item"))
                items.Add(ReadItem(node));

            BaseUnitContext context = null;
            XmlNode contextNode = root.SelectSingleNode("BaseUnitContext");
            if (contextNode != null)
            {
                // All three attributes are required once BaseUnitContext is present; sessionIndex
                // must be an unsigned integer.
                context = new BaseUnitContext(contextNode.Attributes["sessionId"].Value,
                    uint.Parse(contextNode.Attributes["sessionIndex"].Value, CultureInfo.InvariantCulture),
                    DateTime.Parse(contextNode.Attributes["startDate"].Value, CultureInfo.InvariantCulture));
            }

            XmlNode debugNode = root.SelectSingleNode("DebugMetadata");

            // Enum.Parse here is case-sensitive: "Continuous" parses, but "continuous" throws an
            // ArgumentException.
            return new Measurement(root.Attributes["id"].Value,
                DateTime.Parse(root.Attributes["date"].Value, CultureInfo.InvariantCulture),
                (MeasurementType)Enum.Parse(typeof(MeasurementType), root.Attributes["type"].Value),
                root.Attributes["sensorKey"].Value, root.Attributes["sensorName"].Value,
                ReadMetadata(root.SelectSingleNode("Metadata")),
                debugNode == null ? null : ReadMetadata(debugNode),
                settings, items, context, ReadError(root));
        }

        public override string Write(Measurement obj)
        {
            throw new InvalidOperationException();
        }

        private MeasurementItem ReadItem(XmlNode node)
        {
            Waveform waveform = null;
            XmlNode waveNode = node.SelectSingleNode("Waveform");
            if (waveNode != null)
            {
                // Splits on any run of spaces, tabs or line breaks and drops empty entries, so
                // "1.5  2\n3" gives three floats and an empty Samples element gives an empty
                // array.
                float[] samples = waveNode.SelectSingleNode("Samples").InnerText
                    .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (float)StringToDouble(s)).ToArray();

                WaveformTimeInfo timeInfo = null;
                XmlNode timeNode = waveNode.SelectSingleNode("TimeInfo");
                if (timeNode != null)
                {
                    timeInfo = new WaveformTimeInfo((float)StringToDouble(timeNode.Attributes["startOffset"].Value),
                        (float)StringToDouble(timeNode.Attributes["stopOffset"].Value),
                        (float)StringToDouble(timeNode.Attributes["resolution"].Value),
                        uint.Parse(timeNode.Attributes["digits"].Value, CultureInfo.InvariantCulture));
                }

                waveform = new Waveform(samples, (float)StringToDouble(waveNode.Attributes["sampleRate"].Value),
                    (float)StringToDouble(waveNode.Attributes["timeOrigin"].Value), waveNode.Attributes["unit"].Value, timeInfo);
            }

            // The ScaledValue and UnscaledValue elements are both required, even when they carry
            // no value.
            return new MeasurementItem(node.Attributes["key"].Value, node.Attributes["name"].Value,
                ReadValue(node.SelectSingleNode("ScaledValue")), ReadValue(node.SelectSingleNode("UnscaledValue")),
                ReadMetadata(node.SelectSingleNode("Metadata")), waveform, ReadError(node));
        }

        /// <summary>
        /// A value needs a digits attribute too. NumberStyles.Float allows an exponent, so "1.5E2"
        /// gives 150.
        /// </summary>
        private static MeasuredValue ReadValue(XmlNode node)
        {
            string unit = node.Attributes["unit"].Value;
            XmlAttribute value = node.Attributes["value"];
            if (value == null)
                return new MeasuredValue(unit);

            return new MeasuredValue(decimal.Parse(value.Value, NumberStyles.Float, CultureInfo.InvariantCulture),
                uint.Parse(node.Attributes["digits"].Value, CultureInfo.InvariantCulture), unit);
        }

        /// <summary>
        /// Recurses into direct Metadata children only, so the tree follows the XML nesting; every
        /// level needs key, name and text.
        /// </summary>
        private static Metadata ReadMetadata(XmlNode node)
        {
            var children = new Collection<Metadata>();
            foreach (XmlNode child in node.SelectNodes("Metadata"))
                children.Add(ReadMetadata(child));

            return new Metadata(node.Attributes["key"].Value, node.Attributes["name"].Value, node.Attributes["text"].Value, children);
        }

        private static NamedString ReadError(XmlNode parent)
        {
            // Only the first direct Error child counts; without one the error is null.
            XmlNode node = parent.SelectSingleNode("Error");
            return node == null ? null : ReadNamedString(node);
        }

        private static NamedString ReadNamedString(XmlNode node)
        {
            return new NamedString(node.Attributes["name"].Value, node.Attributes["text"].Value);
        }
    }
}
