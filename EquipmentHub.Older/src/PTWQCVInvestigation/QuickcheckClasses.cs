/*
 * Data classes for quality-check results: analysis limits and admin values read from XML nodes,
 * and energy profiles grouped into rooms for JSON with lower-camel property names. The XML
 * constructors parse numbers with the current culture and throw if a named child element is
 * missing or not numeric.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json;
using System.Xml.Linq;

namespace PTWQCVInvestigation
{
    class AnalyzeParameter
    {
        public string Name { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double Target { get; set; }
        public double Norm { get; set; }
        public AnalyzeParameter()
        {

        }

        public AnalyzeParameter(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// xm must have Min, Max, Target and Norm children; a missing one yields a null from the
        /// indexer and a NullReferenceException.
        /// </summary>
        public AnalyzeParameter(string name, XmlNode xm)
        {
            this.Name = name;
            this.Min = double.Parse(xm["Min"].InnerText);
            this.Max = double.Parse(xm["Max"].InnerText);
            this.Target = double.Parse(xm["Target"].InnerText);
            this.Norm = double.Parse(xm["Norm"].InnerText);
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
        /// Every parameter starts with its name set and all limits at zero.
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

        public PTWAdminValues()
        {

        }

        /// <summary>
        /// Element names are matched with exact case, so the field size is read from "Fieldsize",
        /// not "FieldSize".
        /// </summary>
        public PTWAdminValues(XmlNode xm)
        {
            this.TreatmentUnit = xm["TreatmentUnit"].InnerText;
            this.Protocol = xm["Protocol"].InnerText;
            this.Modality = xm["Modality"].InnerText;
            this.Energy = float.Parse(xm["Energy"].InnerText);
            this.FieldSize = xm["Fieldsize"].InnerText;
            this.SDD = float.Parse(xm["SDD"].InnerText);
            this.Gantry = float.Parse(xm["Gantry"].InnerText);
            this.Wedge = float.Parse(xm["Wedge"].InnerText);
            this.MU = float.Parse(xm["MU"].InnerText);
            this.My = float.Parse(xm["My"].InnerText);
        }
    }

    class EnergyProfile : IEquatable<EnergyProfile>
    {
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }
        [JsonProperty(PropertyName = "energy")]
        public float Energy { get; set; }
        [JsonProperty(PropertyName = "wedge")]
        public float Wedge { get; set; }     
        
        [JsonProperty(PropertyName = "worklist")]
        public string WorklistName { get; set; }

        public EnergyProfile()
        {

        }
        /// <summary>
        /// Modality is lower-cased, and only "photons" and "electrons" are mapped; any other value
        /// leaves Type null. The Energy and Wedge elements must exist and parse as floats.
        /// </summary>
        public EnergyProfile(XElement xeAdminValues, string worklist = "")
        {
            string type = xeAdminValues.Element("Modality").Value.ToLower();

            switch (type)
            {
                case "photons":
                    this.Type = "photon";
                    break;
                case "electrons":
                    this.Type = "electron";
                    break;
                default:
                    break;
            }
            this.Energy = float.Parse(xeAdminValues.Element("Energy").Value);
            this.Wedge = float.Parse(xeAdminValues.Element("Wedge").Value);
            this.WorklistName = worklist;
        }

        /// <summary>
        /// Type and WorklistName may be null on either side.
        /// Floats are compared exactly, so 6 and 6.0001 differ.
        /// </summary>
        public bool Equals(EnergyProfile other)
        {
            if (other is null) return false;

            if (ReferenceEquals(this, other)) return true;

            // List.Contains and Dictionary lookups reach this method through
            // EqualityComparer<EnergyProfile>.Default, because the class implements
            // IEquatable<EnergyProfile>.
            return (string.Equals(Type, other.Type)
                && Energy.Equals(other.Energy)
                && Wedge.Equals(other.Wedge)
                && string.Equals(WorklistName, other.WorklistName));
        }

        /// <summary>
        /// Built from the same four fields as Equals, so equal profiles hash equally. With XOR,
        /// equal parts cancel: an energy of 6 and a wedge of 6 have identical hashes, which
        /// together contribute zero.
        /// </summary>
        public override int GetHashCode()
        {
            int hashType = Type == null ? 0 : Type.GetHashCode();
            int hashEnergy = Energy.GetHashCode();
            int hashWedge = Wedge.GetHashCode();
            int hashWorkListName = WorklistName == null ? 0 : WorklistName.GetHashCode();

            return hashType ^ hashEnergy ^ hashWedge ^ hashWorkListName;
        }
    }

    class Room
    {
        [JsonProperty(PropertyName = "roomId")]
        public int RoomID { get; set; }
        [JsonProperty(PropertyName = "roomName")]
        public string RoomName { get; set; }
        [JsonProperty(PropertyName = "energies")]
        public List<EnergyProfile> Energies { get; set; }

        /// <summary>
        /// Starts with an empty list, so a Room built this way never has a null Energies.
        /// </summary>
        public Room()
        {
            this.Energies = new List<EnergyProfile>();
        }

        /// <summary>
        /// Stores the caller's list itself, so later changes to that list show up here, and a null
        /// list stays null.
        /// </summary>
        public Room(int roomID, string roomName, List<EnergyProfile> energies)
        {
            this.RoomID = roomID;
            this.RoomName = roomName;
            this.Energies = energies;
        }
    }
}
