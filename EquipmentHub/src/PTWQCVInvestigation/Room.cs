/*
 * Groups the energy profiles of one treatment room under an id and a name, written to JSON as
 * roomId, roomName and energies.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PTWQCVInvestigation
{
    class Room
    {
        [JsonProperty(PropertyName = "roomId")]
        public int RoomID { get; set; }
        
        [JsonProperty(PropertyName = "roomName")]
        public string RoomName { get; set; }
        
        [JsonProperty(PropertyName = "energies")]
        public List<EnergyProfile> Energies { get; set; }

        public Room()
        {
            // Starts with an empty list so Energies is not null for a room built without profiles.
            Energies = new List<EnergyProfile>();
        }

        public Room(int roomID, string roomName, List<EnergyProfile> energies)
        {
            this.RoomID    = roomID;
            this.RoomName  = roomName;
            // The list is stored by reference, not copied.
            this.Energies  = energies;
        }
    }
}
