/*
 * Converts sensor settings both ways, using the same element and attribute names in Read and Write
 * so written output reads back. Read rebuilds keys and the three kinds of setting from the XML.
 * Write emits them in the same order: booleans as "true"/"false", an enum as its chosen entry's
 * key with the entries nested, and range numbers through DoubleToString. AddSetting creates every
 * setting and entry element with its key and name.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;

using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Reads and writes one /SensorSettings element: a Key child element for each key of the
    /// sensor, in order, then BooleanSetting, EnumSetting (with its Entry elements) and
    /// RangeSetting elements, each with its fields as attributes.
    /// </summary>
    public class SensorSettingsTranslator : XmlTranslator<SensorSettings>
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override SensorSettings Read(string xml)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            XmlNode root = doc.SelectSingleNode("/SensorSettings");

            var keys = new Collection<string>();
            foreach (XmlNode node in root.SelectNodes("Key"))
                keys.Add(node.InnerText);

            var booleans = new Collection<BooleanSetting>();
            foreach (XmlNode node in root.SelectNodes("BooleanSetting"))
                booleans.Add(new BooleanSetting(node.Attributes["key"].Value, node.Attributes["name"].Value,
                    bool.Parse(node.Attributes["value"].Value)));

            var enums = new Collection<EnumSetting>();
            foreach (XmlNode node in root.SelectNodes("EnumSetting"))
            {
                var entries = new Collection<EnumSettingEntry>();
                foreach (XmlNode entry in node.SelectNodes("Entry"))
                    entries.Add(new EnumSettingEntry(entry.Attributes["key"].Value, entry.Attributes["name"].Value));

                // The value attribute holds the key of the chosen entry.
                string value = node.Attributes["value"].Value;
                // First throws an InvalidOperationException when no entry has the value's key, for
                // example value "b" with entries "a" and "c"; keys are compared case-sensitively.
                enums.Add(new EnumSetting(node.Attributes["key"].Value, node.Attributes["name"].Value,
                    entries.First(e => e.Key == value), entries));
            }

            var ranges = new Collection<RangeSetting>();
            foreach (XmlNode node in root.SelectNodes("RangeSetting"))
                ranges.Add(new RangeSetting(node.Attributes["key"].Value, node.Attributes["name"].Value,
                    StringToDouble(node.Attributes["value"].Value), StringToDouble(node.Attributes["min"].Value),
                    StringToDouble(node.Attributes["step"].Value), StringToDouble(node.Attributes["max"].Value),
                    node.Attributes["unit"].Value));

            return new SensorSettings(root.Attributes["sensorKey"].Value, keys, booleans, enums, ranges);
        }

        public override string Write(SensorSettings obj)
        {
            // No XML declaration is added, so the returned InnerXml starts with the SensorSettings
            // element.
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement("SensorSettings");
            root.SetAttribute("sensorKey", obj.SensorKey);
            doc.AppendChild(root);

            foreach (string key in obj.Keys)
                root.AppendChild(doc.CreateElement("Key")).InnerText = key;

            foreach (BooleanSetting setting in obj.BooleanSettings)
            {
                XmlElement node = AddSetting(root, "BooleanSetting", setting.Key, setting.Name);
                node.SetAttribute("value", setting.Value ? "true" : "false");
            }

            foreach (EnumSetting setting in obj.EnumSettings)
            {
                XmlElement node = AddSetting(root, "EnumSetting", setting.Key, setting.Name);
                // Stores the chosen entry's key, which is what Read looks up among the entries.
                node.SetAttribute("value", setting.Value.Key);
                foreach (EnumSettingEntry entry in setting.Entries)
                    AddSetting(node, "Entry", entry.Key, entry.Name);
            }

            foreach (RangeSetting setting in obj.RangeSettings)
            {
                XmlElement node = AddSetting(root, "RangeSetting", setting.Key, setting.Name);
                node.SetAttribute("value", DoubleToString(setting.Value));
                node.SetAttribute("min", DoubleToString(setting.Min));
                node.SetAttribute("step", DoubleToString(setting.Step));
                node.SetAttribute("max", DoubleToString(setting.Max));
                node.SetAttribute("unit", setting.Unit);
            }

            return doc.InnerXml;
        }

        /// <summary>
        /// Uses parent.OwnerDocument so it works for both the root and an EnumSetting element; each
        /// element is appended last, so the output order follows the loops in Write.
        /// </summary>
        private static XmlElement AddSetting(XmlNode parent, string tag, string key, string name)
        {
            XmlElement node = parent.OwnerDocument.CreateElement(tag);
            node.SetAttribute("key", key);
            node.SetAttribute("name", name);
            parent.AppendChild(node);
            return node;
        }
    }
}
