/*
 * Turns a timeout into a one-element XML string but cannot parse one back: CanRead is false and
 * Read throws.
 */
using System;

namespace X2Sdk.Translators
{
    public class KeepAliveTranslator : XmlTranslator<TimeSpan>
    {
        private const string tagKeepAlive = "KeepAlive";

        public override bool CanRead
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        public override TimeSpan Read(string xml)
        {
            throw new InvalidOperationException();
        }

        public override string Write(TimeSpan timeOut)
        {
            var doc = new System.Xml.XmlDocument();
            var node = doc.CreateElement(tagKeepAlive);
            // Total seconds are rounded to a whole number, with halves going to even, so 90.5
            // seconds become <KeepAlive>90</KeepAlive>.
            node.InnerText = Math.Round(timeOut.TotalSeconds).ToString();
            doc.AppendChild(node);
            return doc.InnerXml;
        }
    }
}
