/*
 * Parses a Session XML document into a MeasurementSession; writing is not supported. Attributes on
 * the root give the id, probe key, probe name and start and stop dates, and the text of each
 * Measurement child becomes one entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;

using X2Sdk.Models;

namespace X2Sdk.Translators
{
    public class MeasurementSessionTranslator : XmlTranslator<MeasurementSession>
    {
        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override MeasurementSession Read(string xml)
        {
            var doc = new XmlDocument();
            // With no resolver, external resources that the document references, such as DTDs, are
            // not fetched while loading.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            XmlNode root = doc.SelectSingleNode("/Session");
            // A missing root element or attribute yields null here, so the member access throws
            // NullReferenceException.
            string id = root.Attributes["id"].Value;
            string pk = root.Attributes["probeKey"].Value;
            string pn = root.Attributes["probeName"].Value;
            // Dates are parsed with the invariant culture, so the expected input format does not
            // depend on the machine's settings.
            DateTime start = DateTime.Parse(root.Attributes["startDate"].Value, CultureInfo.InvariantCulture);
            DateTime stop = DateTime.Parse(root.Attributes["stopDate"].Value, CultureInfo.InvariantCulture);

            var measurements = new Collection<string>();
            foreach (XmlNode node in root.SelectNodes("Measurement"))
                measurements.Add(node.InnerText);

            return new MeasurementSession(id, pk, pn, start, stop, measurements);
        }

        public override string Write(MeasurementSession obj)
        {
            throw new InvalidOperationException();
        }
    }
}
