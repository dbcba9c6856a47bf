/*
 * Data shapes for equipment test results. An abstract base holds the delivery setup, free-text
 * timestamps and a parameter list that every test type shares. Four subclasses add only the fields
 * of their own test type. Two entry classes describe one evaluated parameter and one measurement's
 * readings. No class has methods or validation, so other code sets and reads every field directly,
 * and nullable numbers stay null when unset rather than reading as zero.
 */
using System.Collections.Generic;

namespace AllaLix
{
    /// <summary>
    /// One evaluated parameter of a test. The measured value, expected value and both tolerances
    /// are nullable and independent, so any of them can be absent while isActive and isRelative
    /// still default to false.
    /// </summary>
    internal class TestResultParameterEntry
    {
        public string id { get; set; }
        public string parameter { get; set; }
        public bool isRelative { get; set; }
        public string unit { get; set; }
        public double? measuredValue { get; set; }
        public double? expectedValue { get; set; }
        public double? warningTolerance { get; set; }
        public double? errorTolerance { get; set; }
        public bool isActive { get; set; }
        public string direction { get; set; }
    }

    /// <summary>
    /// Readings for one measurement: a count value, an output factor and a dose value. Each is
    /// nullable on its own, and nothing here derives one from another.
    /// </summary>
    internal class MeasurementWithCaxEntry
    {
        public string id { get; set; }
        public string measurementId { get; set; }
        public double? caxValueInCounts { get; set; }
        public double? outputFactor { get; set; }
        public double? caxValueInDose { get; set; }
    }

    /// <summary>
    /// Abstract, so only the four subclasses below are created. The completed and created times are
    /// kept as strings, and nothing here parses them.
    /// </summary>
    internal abstract class StarTrackTestBase
    {
        public string id { get; set; }
        public string testType { get; set; }
        public string state { get; set; }
        public string completed { get; set; }
        public string treatmentDeviceId { get; set; }
        public string treatmentDeviceName { get; set; }
        public string treatmentDeviceType { get; set; }
        public double? energy { get; set; }
        public string energyType { get; set; }
        public bool? flatteningFilterFree { get; set; }
        public string wedgeType { get; set; }
        public double? wedgeInDegree { get; set; }
        public double? fieldSizeInlineInMm { get; set; }
        public double? fieldSizeCrossLineInMm { get; set; }
        public string electronApplicatorType { get; set; }
        public double? collimatorAngleInDegree { get; set; }
        public double? gantryAngleInDegree { get; set; }
        /// <summary>
        /// deliveredMonitorUnits is an int?, while the other numeric setup values here are double?.
        /// </summary>
        public int? deliveredMonitorUnits { get; set; }
        public double? sourceDetectorDistanceInMm { get; set; }
        public double? sourceSurfaceDistanceInMm { get; set; }
        public string phantomName { get; set; }
        public string detectorPosition { get; set; }
        public string detectorRotation { get; set; }
        public string note { get; set; }
        public string created { get; set; }
        public string measurementId { get; set; }

        // Parameters are common to all test types
        public List<TestResultParameterEntry> parameters { get; set; }
    }

    /// <summary>
    /// Gives energy-validation results a type of their own, so the per-type lists in
    /// StarTrackCombinedResponse and BeamShotEntry can tell them apart from the other test kinds.
    /// </summary>
    internal class EnergyValidationTestResult : StarTrackTestBase
    {
        // EnergyValidationTestResult has no additional fields
        // Parameters are inherited from StarTrackTestBase
    }

    /// <summary>
    /// The measurements list has no initializer, so it may be null as well as empty.
    /// </summary>
    internal class OutputConstancyTestResult : StarTrackTestBase
    {
        // Measurements for Output Constancy tests
        public List<MeasurementWithCaxEntry> measurements { get; set; }
    }

    internal class LightRadiationFieldCoincidenceTestResult : StarTrackTestBase
    {
        /// <summary>
        /// These two computation flags are also declared separately on ProfileConstancyTestResult,
        /// because the base class lacks them.
        /// </summary>
        public bool useProjection { get; set; }
        public bool useOffAxisPixels { get; set; }
        /// <summary>
        /// fieldWidthAtLevel is nullable, but fieldWidthAlgorithm is a plain int and reads 0 when
        /// never set.
        /// </summary>
        public int? fieldWidthAtLevel { get; set; }
        public int fieldWidthAlgorithm { get; set; }
    }

    /// <summary>
    /// The four profile flags default to false, and nothing here requires any of them to be true.
    /// </summary>
    internal class ProfileConstancyTestResult : StarTrackTestBase
    {
        // Protocol fields
        public string protocolId { get; set; }
        public string protocolName { get; set; }
        public string protocolDescription { get; set; }
        public string protocolEnergyType { get; set; }

        // Profile selection flags
        public bool crossline { get; set; }
        public bool inline { get; set; }
        public bool risingDiagonal { get; set; }
        public bool fallingDiagonal { get; set; }

        // Computation toggles
        public bool useProjection { get; set; }
        public bool useOffAxisPixels { get; set; }
    }
}
