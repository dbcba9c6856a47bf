/*
 * One record for a scanned integral. It holds the payload, grid geometry, calibration flags,
 * lineage within a measurement group, the user and software metadata, and the detector and
 * delivery setup used for the scan. The class only stores data: no member computes or checks
 * anything, and nullable fields stay null when no value was given.
 */
namespace AllaLix
{
    internal class ScanDataEntity
    {
        public string integralId { get; set; }
        public string integralName { get; set; }
        /// <summary>
        /// The integral payload is kept as a single string, and its encoding is not defined here.
        /// </summary>
        public string integralData { get; set; }

        // Geometry metadata
        public int? columnCount { get; set; }
        /// <summary>
        /// Column and row counts, spacing and origin describe the grid. Nothing here checks them
        /// against the size of integralData.
        /// </summary>
        public int? rowCount { get; set; }
        public double? spacingX { get; set; }
        public double? spacingY { get; set; }
        public double? originX { get; set; }
        public double? originY { get; set; }
        public string plane { get; set; }

        // Calibration / measurement quality flags
        public double? outputCalibrationInCGyPerCount { get; set; }
        /// <summary>
        /// These nullable flags have three states: true, false and null, where null means
        /// unreported.
        /// </summary>
        public bool? outputCalibrationApplied { get; set; }
        public bool? uniformityCalibrationUsed { get; set; }
        public bool? defectivePixelsInterpolated { get; set; }

        // Grouping / lineage
        public string measurementId { get; set; }
        public string measurementName { get; set; }
        public string measurementGroupId { get; set; }
        public int? measurementGroupSequence { get; set; }

        // Measurement metadata
        public string userId { get; set; }
        public string userName { get; set; }
        public string measurementCreated { get; set; }
        public string note { get; set; }
        public string softwareVersion { get; set; }

        // Detector context
        public string detectorAlias { get; set; }
        public string detectorType { get; set; }
        public string detectorSerialNumber { get; set; }

        // Delivery context
        public string treatmentDeviceId { get; set; }
        public string treatmentDeviceName { get; set; }
        /// <summary>
        /// energy is a string here but a double? on StarTrackTestBase, so comparing a scan with a
        /// test by energy needs a conversion.
        /// </summary>
        public string energy { get; set; }
        public string energyType { get; set; }
        public string wedgeType { get; set; }
        public double? wedgeInDegree { get; set; }
        public double? collimatorAngleInDegree { get; set; }
        public double? fieldSizeInlineInMm { get; set; }
        public double? fieldSizeCrossLineInMm { get; set; }
        /// <summary>
        /// deliveredDose and deliveredMonitorUnit are double? here, while the tests carry
        /// deliveredMonitorUnits as int?.
        /// </summary>
        public double? deliveredDose { get; set; }
        public double? deliveredMonitorUnit { get; set; }
        public string electronApplicatorType { get; set; }
        public bool? flatteningFilterFree { get; set; }
        public double? sourceAxisDistanceInMm { get; set; }
        public double? gantryAngleInDegree { get; set; }
        public double? sourceDetectorDistanceInMm { get; set; }
        /// <summary>
        /// The geometric and water-equivalent buildup thicknesses are stored separately, with no
        /// conversion between them here.
        /// </summary>
        public double? buildupThicknessGeometricInMm { get; set; }
        public double? buildupThicknessWaterEquivalentInMm { get; set; }

        // Geometry context
        public string phantomName { get; set; }
        public string detectorPosition { get; set; }

        // Acquisition timing metadata
        public string acquisitionDate { get; set; }
    }
}
