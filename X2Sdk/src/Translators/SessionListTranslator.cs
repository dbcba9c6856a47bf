using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;

using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Provides a mechanism for translating a <see cref="SessionList"/> object into XML, and vice versa.
    /// </summary>
    public class SessionListTranslator : XmlTranslator<SessionList>
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        /// <summary>
        /// Expects /Sessions/Session elements, each with id and date attributes. No matches gives
        /// an empty list.
        /// </summary>
        public override SessionList Read(string xml)
        {
            var doc = new XmlDocument();
            // A null resolver stops any external DTD or entity from being fetched while loading.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            var col = new Collection<KeyValuePair<string, DateTime>>();

            foreach (XmlNode node in doc.SelectNodes("/Sessions/Session"))
            {
                // A missing attribute makes the indexer return null, so this throws
                // NullReferenceException.
                string id = node.Attributes["id"].Value;
                // The date is parsed with the invariant culture, as in MeasurementSessionTranslator.
                DateTime date = DateTime.Parse(node.Attributes["date"].Value, CultureInfo.InvariantCulture);

                col.Add(new KeyValuePair<string, DateTime>(id, date));
            }

            return new SessionList(col);
        }

        public override string Write(SessionList obj)
        {
            throw new InvalidOperationException("Writing is not supported.");
        }
    }
}
