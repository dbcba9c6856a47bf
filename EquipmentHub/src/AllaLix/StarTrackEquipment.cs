/*
 * Response shapes for equipment and results. Linear accelerators are listed with their energies. A
 * combined response carries integrals alongside one list per test type. A beam-shot response pairs
 * each integral's delivery setup with its test results, grouped by type. BeamShotEntry reuses a
 * subset of ScanDataEntity's fields with the same names and types. No class has logic and no list
 * is initialised, so any list may be null.
 */
using System.Collections.Generic;

namespace AllaLix
{
    /// <summary>
    /// The status flags are plain bools that default to false, and nothing here filters on them.
    /// </summary>
    internal class LinearAcceleratorEntry
    {
        public string id { get; set; }
        public string name { get; set; }
        public string locationId { get; set; }
        public bool isActive { get; set; }
        public bool hasMeasurements { get; set; }
        public bool isConfigured { get; set; }
        public string deviceType { get; set; }
        public string vendor { get; set; }
        public string model { get; set; }
        public string description { get; set; }
        public string dicomName { get; set; }
        public string multiLeafCollimator { get; set; }
        public string imaging { get; set; }
        /// <summary>
        /// sourceAxisDistance carries no unit in its name, unlike
        /// ScanDataEntity.sourceAxisDistanceInMm.
        /// </summary>
        public double? sourceAxisDistance { get; set; }
        public int? maximumFieldSizeX { get; set; }
        public int? maximumFieldSizeY { get; set; }
        public bool isDeleted { get; set; }
        public List<ConventionalRtEnergyEntry> energies { get; set; }
    }

    /// <summary>
    /// One energy of an accelerator. Two entries can share an energyValue yet differ by
    /// radiationType or by the flattening-filter flag.
    /// </summary>
    internal class ConventionalRtEnergyEntry
    {
        public string id { get; set; }
        public string linearAcceleratorEntityId { get; set; }
        public bool isFlatteningFilterFree { get; set; }
        public double? energyValue { get; set; }
        public string radiationType { get; set; }
    }

    internal class StarTrackEquipmentResponse
    {
        public List<LinearAcceleratorEntry> linearAccelerators { get; set; }
    }

    /// <summary>
    /// Integrals and tests are returned side by side without nesting. ScanDataEntity and
    /// StarTrackTestBase both carry measurementId and treatmentDeviceId fields.
    /// </summary>
    internal class StarTrackCombinedResponse
    {
        public List<ScanDataEntity> integrals { get; set; }
        public List<EnergyValidationTestResult> energyValidationTests { get; set; }
        public List<OutputConstancyTestResult> outputConstancyTests { get; set; }
        public List<LightRadiationFieldCoincidenceTestResult> lightRadiationFieldCoincidenceTests { get; set; }
        public List<ProfileConstancyTestResult> profileConstancyTests { get; set; }
    }

    /// <summary>
    /// Represents a beam shot with its integral's delivery metadata
    /// and the test results grouped by test type.
    /// </summary>
    internal class BeamShotEntry
    {
        // Integral identification and acquisition metadata
        public string integralId { get; set; }
        public string acquisitionDate { get; set; }

        // Delivery parameters
        public string treatmentDeviceId { get; set; }
        public string treatmentDeviceName { get; set; }
        public string energy { get; set; }
        public string energyType { get; set; }
        public bool? flatteningFilterFree { get; set; }
        public double? wedgeInDegree { get; set; }
        public double? fieldSizeInlineInMm { get; set; }
        public double? fieldSizeCrossLineInMm { get; set; }

        // Grouped results by test type
        public List<EnergyValidationTestResult> energyValidationTests { get; set; }
        public List<OutputConstancyTestResult> outputConstancyTests { get; set; }
        public List<LightRadiationFieldCoincidenceTestResult> lightRadiationFieldCoincidenceTests { get; set; }
        public List<ProfileConstancyTestResult> profileConstancyTests { get; set; }
    }

    /// <summary>
    /// perEnergyLimit and omittedResults are non-nullable ints that read 0 when unset, and nothing
    /// here computes them.
    /// </summary>
    internal class StarTrackBeamShotResponse
    {
        public List<BeamShotEntry> beamShots { get; set; }
        public int perEnergyLimit { get; set; }
        public int omittedResults { get; set; }
    }
}
