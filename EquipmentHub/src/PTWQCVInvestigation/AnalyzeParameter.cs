/*
 * Plain data holders for values read from XML: limits for one parameter, a set of six named
 * parameters, and the administrative values of a measurement. Constructors taking an XmlNode read
 * named child elements and parse numbers with the invariant culture, so "1.5" reads as one and a
 * half whatever the machine locale.
 */
using System;
using System.Xml;

namespace PTWQCVInvestigation
{
    class AnalyzeParameter
    {
        public string Name { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double Target { get; set; }
        public double Norm { get; set; }

        public AnalyzeParameter() { }
        public AnalyzeParameter(string name)
        {
            Name = name;
        }
        /// <summary>
        /// Every child element must exist; the XmlNode indexer returns null for a missing one, so
        /// the InnerText access then throws.
        /// </summary>
        public AnalyzeParameter(string name, XmlNode xm)
        {
            Name = name;
            Min = Double.Parse(xm["Min"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
            Max = Double.Parse(xm["Max"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
            Target = Double.Parse(xm["Target"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
            Norm = Double.Parse(xm["Norm"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    class AnalyzeParameters
    {
        public AnalyzeParameter CAX { get; set; }
        public AnalyzeParameter Flatness { get; set; }
        public AnalyzeParameter SymmetryGT { get; set; }
        public AnalyzeParameter SymmetryLR { get; set; }
        public AnalyzeParameter BQF { get; set; }
        public AnalyzeParameter Wedge { get; set; }

        /// <summary>
        /// Each parameter starts named with Min, Max, Target and Norm at zero, so none of these
        /// properties is null after construction.
        /// </summary>
        public AnalyzeParameters()
        {
            CAX = new AnalyzeParameter("CAX");
            Flatness = new AnalyzeParameter("Flatness");
            SymmetryGT = new AnalyzeParameter("SymmetryGT");
            SymmetryLR = new AnalyzeParameter("SymmetryLR");
            BQF = new AnalyzeParameter("BQF");
            Wedge = new AnalyzeParameter("Wedge");
        }
    }

    class PTWAdminValues
    {
        public string TreatmentUnit { get; set; }
        public string Protocol { get; set; }
        public string Modality { get; set; }
        public float Energy { get; set; }
        public string FieldSize { get; set; }
        public float SDD { get; set; }
        public float Gantry { get; set; }
        public float Wedge { get; set; }
        public float MU { get; set; }
        public float My { get; set; }

        public PTWAdminValues() { }
        /// <summary>
        /// TreatmentUnit, Protocol, Modality and FieldSize are kept as text; a numeric element that
        /// is not a number makes Parse throw FormatException.
        /// </summary>
        public PTWAdminValues(XmlNode xm)
        {
            TreatmentUnit = xm["TreatmentUnit"].InnerText;
            Protocol = xm["Protocol"].InnerText;
            Modality = xm["Modality"].InnerText;
            Energy = float.Parse(xm["Energy"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
            // Element names are case-sensitive, so this reads "Fieldsize" with a lower-case s,
            // unlike the property name.
            FieldSize = xm["Fieldsize"].InnerText;
            SDD = float.Parse(xm["SDD"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
            Gantry = float.Parse(xm["Gantry"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
            Wedge = float.Parse(xm["Wedge"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
            MU = float.Parse(xm["MU"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
            My = float.Parse(xm["My"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
