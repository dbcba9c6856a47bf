/*
 * Plain data classes for BeamChecker values. Most pair a units string with a value: a double for
 * measurements such as temperature, flatness, symmetry, gantry angle, field size and detector
 * readings, and an int for SSD, dose rate, dose, warning and action levels. Room, Energy and
 * RoomsEnergiesResponse nest into a response that holds rooms, each with its energies.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AllaLix.BeamChecker
{
    public class Temperature
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    public class Pressure
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    public class Constancy
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    public class AxialSymmetry
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    public class TransSymmetry
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    public class Flatness
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    public class GantryAngle
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    public class FieldSizeX
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    public class FieldSizeY
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    /// <summary>
    /// Unlike FieldSizeX and FieldSizeY, the value here is a string rather than a number.
    /// </summary>
    public class FieldSizeString
    {
        public string units { get; set; }
        public string value { get; set; }
    }
    public class RightDetector
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    public class BottomDetector
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    public class LeftDetector
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    public class TopDetector
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    public class CenterDetector
    {
        public string units { get; set; }
        public double value { get; set; }
    }
    /// <summary>
    /// From here to ActionLevel the value is an int, not a double like the classes above.
    /// </summary>
    public class Ssd
    {
        public string units { get; set; }
        public int value { get; set; }
    }
    public class Doserate
    {
        public string units { get; set; }
        public int value { get; set; }
    }
    public class Dose
    {
        public string units { get; set; }
        public int value { get; set; }
    }
    public class WarningLevel
    {
        public string units { get; set; }
        public int value { get; set; }
    }
    /// <summary>
    /// A single level with its units; ActionLevels below holds ten bare ints with no units.
    /// </summary>
    public class ActionLevel
    {
        public string units { get; set; }
        public int value { get; set; }
    }
    /// <summary>
    /// The ten action levels of a dynamic baseline, level one first.
    /// </summary>
    public class ActionLevels
    {
        /// <summary>
        /// Each level is a plain int, so a level that is never set reads as 0.
        /// </summary>
        public int one { get; set; }
        public int two { get; set; }
        public int three { get; set; }
        public int four { get; set; }
        public int five { get; set; }
        public int six { get; set; }
        public int seven { get; set; }
        public int eight { get; set; }
        public int nine { get; set; }
        public int ten { get; set; }
    }
    /// <summary>
    /// A BeamChecker room with its beam energies. The list is created in the constructor so the
    /// readers can add to it without a null check.
    /// </summary>
    public class Room
    {
        public string roomId { get; set; }
        public string roomName { get; set; }
        public List<Energy> energies { get; set; }
        public Room()
        {
            energies = new List<Energy>();
        }
    }
    /// <summary>
    /// type is "photon" or "electron"; description and energyId are set only for dynamic delivery.
    /// </summary>
    public class Energy
    {
        public string type { get; set; }
        public double energy { get; set; }
        public string description { get; set; }
        /// <summary>
        /// An int, so it stays 0 when it is not set, as for non-dynamic delivery.
        /// </summary>
        public int energyId { get; set; }
    }
    public class RoomsEnergiesResponse
    {
        /// <summary>
        /// rooms has no constructor default, unlike Room.energies, so it is null until it is set.
        /// </summary>
        public string errorCode { get; set; }
        public List<Room> rooms { get; set; }
    }
}
