namespace X2Sdk.Constants
{
    /// <summary>
    /// Constants used in the measurement domain
    /// </summary>
    public class MeasurementConstants
    {
        /// <summary>Key for Dose.</summary>
        public const string KeyDose = "Dose";

        /// <summary>Key for dose rate.</summary>
        public const string KeyDoseRate = "DoseRate";

        /// <summary>Key for dose per pulse.</summary>
        public const string KeyDosePerPulse = "DosePerPulse";

        /// <summary>Key for dose length product.</summary>
        public const string KeyDoseLengthProduct = "DoseLengthProduct";

        /// <summary>Key for pulses.</summary>
        public const string KeyPulses = "Pulses";

        /// <summary>Key for pulse rate.</summary>
        public const string KeyPulseRate = "PulseRate";

        /// <summary>Key for exposure time.</summary>
        public const string KeyTime = "ExposureTime";

        ///<summary>Key for kVp.</summary>
        public const string KeyKvp = "Kvp";

        ///<summary>Key for HVL.</summary>
        public const string KeyHvl = "Hvl";

        ///<summary>Key for Tf.</summary>
        public const string KeyTf = "Tf";

        ///<summary>Key for tube current.</summary>
        public const string KeyMa = "TubeCurrent";

        ///<summary>Key for tube mA*s.</summary>
        public const string KeyMas = "TubeMas";

        ///<summary>Key for tube mA*s per pulse.</summary>
        public const string KeyMasPerPulse = "TubeMasPerPulse";

        ///<summary>Key for luminance.</summary>
        public const string KeyLuminance = "Luminance";

        ///<summary>Key for illuminance.</summary>
        public const string KeyIlluminance = "Illuminance";
    }
}
