/*
 * Identifies a beam setup by type, energy, wedge and worklist, serialised to JSON with lower-case
 * names and compared by value, with a hash that collections can use.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace PTWQCVInvestigation
{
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

        public EnergyProfile() { }

        public EnergyProfile(XElement xeAdminValues, string worklist = "")
        {
            // Lower-casing lets "Photons" or "PHOTONS" match; any other modality leaves Type null.
            // Example: Photons, 6, 0 gives photon, 6, 0 with the given worklist.
            string xeMode = xeAdminValues.Element("Modality").Value.ToLower();
            switch (xeMode)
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
            Energy = float.Parse(xeAdminValues.Element("Energy").Value, CultureInfo.InvariantCulture);
            Wedge = float.Parse(xeAdminValues.Element("Wedge").Value, CultureInfo.InvariantCulture);
            WorklistName = worklist;
        }

        public bool Equals(EnergyProfile other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Two profiles are equal only when all four fields match; a null Type or worklist
            // equals only another null.
            return string.Equals(Type, other.Type) && Energy.Equals(other.Energy) && Wedge.Equals(other.Wedge) && string.Equals(WorklistName, other.WorklistName);
        }

        public override int GetHashCode()
        {
            int hashType = Type == null ? 0 : Type.GetHashCode();
            int hashEnergy = Energy.GetHashCode();
            int hashWedge = Wedge.GetHashCode();
            int hashWorklist = WorklistName == null ? 0 : WorklistName.GetHashCode();
            // XOR over the same four fields gives equal profiles equal hashes.
            return hashType ^ hashEnergy ^ hashWedge ^ hashWorklist;
        }
    }
}
