/*
 * Plain data classes holding what AccessReader reads. JsonResponse wraps a list of Machine objects
 * with ids, a timestamp and an error code; each Machine owns its Measurement list, and each
 * Measurement carries a Beam and its Baseline. Static and dynamic reads share these classes, so a
 * filled object uses only part of its properties and leaves the rest null.
 */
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
        public string serial { get; set; }//General tab: Serial number  
        public string vendor { get; set; } //General tab: Manufacturer
        public string model { get; set; }//General tab: Model
        public List<Measurement> measurements { get; set; }

        /// <summary>
        /// Creating the list here lets readers call measurements.Add without a null check.
        /// </summary>
        public Machine()
        {
            measurements = new List<Measurement>();
        }
    }

    /// <summary>
    /// Only one group is filled per read: the static read sets constancy, symmetry and flatness,
    /// and the dynamic read sets the five detectors.
    /// </summary>
    public class Measurement
    {
        public string dateTime { get; set; }

        public Beam beam { get; set; }

        public Temperature temperature { get; set; }

        public Pressure pressure { get; set; }

        public Constancy constancy { get; set; } //Static
        public AxialSymmetry axialSymmetry { get; set; }
        public TransSymmetry transSymmetry { get; set; }
        public Flatness flatness { get; set; }
        public CenterDetector centerDetector { get; set; } //Dynamic
        public LeftDetector leftDetector { get; set; }
        public TopDetector topDetector { get; set; }
        public RightDetector rightDetector { get; set; }
        public BottomDetector bottomDetector { get; set; }
        public Baseline baseline { get; set; }
    }

    /// <summary>
    /// The static read fills gantry angle, field sizes, actionLevel, warningLevel, symmetry and
    /// flatness. The dynamic read fills pressure, actionLevels and the detectors. Both set
    /// dateTime, temperature, ssd, doserate, dose and description.
    /// </summary>
    public class Baseline
    {
        public string dateTime { get; set; }

        public Pressure pressure { get; set; }

        public Temperature temperature { get; set; }
        public GantryAngle gantryAngle { get; set; }
        public FieldSizeX fieldSizeX { get; set; }  //Beamchecker
        public FieldSizeY fieldSizeY { get; set; }
        public FieldSizeString fieldSizeString { get; set; }
        public Ssd ssd { get; set; }
        public Doserate doserate { get; set; }
        public Dose dose { get; set; }
        public WarningLevel warningLevel { get; set; }
        public ActionLevel actionLevel { get; set; }
        public ActionLevels actionLevels { get; set; }
        public AxialSymmetry axialSymmetry { get; set; } //Static
        public TransSymmetry transSymmetry { get; set; }
        public Flatness flatness { get; set; }
        public CenterDetector centerDetector { get; set; } //Dynamic
        public LeftDetector leftDetector { get; set; }
        public TopDetector topDetector { get; set; }
        public RightDetector rightDetector { get; set; }
        public BottomDetector bottomDetector { get; set; }
        public string description { get; set; } // Beamchecker description

    }

    /// <summary>
    /// beamType and units are set only by the static read, as "Photon" with "MV" or "Electron" with
    /// "MeV"; energy is the unscaled BEAMENERGY value.
    /// </summary>
    public class Beam
    {
        public int beamId { get; set; }// Beam id

        public string beamType { get; set; } //Beam type
        public string units { get; set; }
        public double energy { get; set; }
    }
}
