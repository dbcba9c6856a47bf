/*
 * Plain property classes for the response: a JsonResponse holds Machines, each Machine its
 * Measurements, and each Measurement a Beam and the Baseline it is compared with. AccessReader
 * builds the Machines and everything below them. The static query fills constancy, symmetry and
 * flatness, and the dynamic query fills the five detector readings. AccessReader leaves the other
 * members of a Measurement or Baseline null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AllaLix.BeamChecker
{
    public class JsonResponse
    {
        public int responseId { get; set; }
        public string dateTime { get; set; }
        public int requestId { get; set; }
        public List<Machine> machines { get; set; }
        public string errorCode { get; set; }
    }

    public class Machine
    {
        public string name { get; set; }
        public string roomId { get; set; }
        public string roomName { get; set; }
        public string serial { get; set; }
        public string vendor { get; set; }
        public string model { get; set; }
        public List<Measurement> measurements { get; set; }
        /// <summary>
        /// Creating the list here lets AccessReader add measurements to a new Machine straight
        /// away.
        /// </summary>
        public Machine()
        {
            measurements = new List<Measurement>();
        }
    }
    public class Measurement
    {
        public string dateTime { get; set; }
        public Beam beam { get; set; }
        public Temperature temperature { get; set; }
        public Pressure pressure { get; set; }
        public Constancy constancy { get; set; }
        public AxialSymmetry axialSymmetry { get; set; }
        public TransSymmetry transSymmetry { get; set; }
        public Flatness flatness { get; set; }

        //Dynamic
        public CenterDetector centerDetector { get; set; }
        public LeftDetector leftDetector { get; set; }
        public TopDetector topDetector { get; set; }
        public RightDetector rightDetector { get; set; }
        public BottomDetector bottomDetector { get; set; }

        public Baseline baseline { get; set; }
    }
    public class Baseline
    {
        public string dateTime { get; set; }
        public Pressure pressure { get; set; }
        public Temperature temperature { get; set; }
        public GantryAngle gantryAngle { get; set; }
        /// <summary>
        /// fieldSizeX and fieldSizeY are split out of fieldSizeString and are -1 when it has no
        /// separator.
        /// </summary>
        public FieldSizeX fieldSizeX { get; set; }
        public FieldSizeY fieldSizeY { get; set; }
        public FieldSizeString fieldSizeString { get; set; }        
        public Ssd ssd { get; set; }
        public Doserate doserate { get; set; }
        public Dose dose { get; set; }
        public WarningLevel warningLevel { get; set; }
        public ActionLevel actionLevel { get; set; }
        /// <summary>
        /// actionLevels holds the ten levels from the dynamic query; actionLevel and warningLevel
        /// hold ACTION_LVL_1 and ACTION_LVL_2 from the static query.
        /// </summary>
        public ActionLevels actionLevels { get; set; }
        public AxialSymmetry axialSymmetry { get; set; }
        public TransSymmetry transSymmetry { get; set; }
        public Flatness flatness { get; set; }
        public CenterDetector centerDetector { get; set; }
        public LeftDetector leftDetector { get; set; }
        public TopDetector topDetector { get; set; }
        public RightDetector rightDetector { get; set; }
        public BottomDetector bottomDetector { get; set; }
        public string description { get; set; }
    }
    public class Beam
    {
        public int beamId { get; set; }        
        /// <summary>
        /// Only the static measurement query sets beamType and units, to "Photon" with "MV" or
        /// "Electron" with "MeV"; energy is BEAMENERGY parsed as an int.
        /// </summary>
        public string beamType { get; set; }
        public string units { get; set; }
        public int energy { get; set; }
    }
}
