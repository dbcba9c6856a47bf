/*
 * Parses one sensor state into a SensorState, taking key and name as text and turning type and
 * status into enum values. Write always throws.
 */
using System;
using System.Xml;

using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Read-only. Reads one /SensorState element; type and status hold enum member names.
    /// </summary>
    public class SensorStateTranslator : XmlTranslator<SensorState>
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override SensorState Read(string xml)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            XmlNode root = doc.SelectSingleNode("/SensorState");
            // Enum.Parse here is case-sensitive: "Ready" parses, but "ready" throws an
            // ArgumentException. A document with another root gives a null root and a
            // NullReferenceException.
            var type = (SensorType)Enum.Parse(typeof(SensorType), root.Attributes["type"].Value);
            var status = (SensorStatus)Enum.Parse(typeof(SensorStatus), root.Attributes["status"].Value);

            return new SensorState(root.Attributes["key"].Value, root.Attributes["name"].Value, type, status);
        }

        public override string Write(SensorState obj)
        {
            throw new InvalidOperationException();
        }
    }
}
