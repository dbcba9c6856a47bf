namespace X2Sdk.Constants
{
    /// <summary>
    /// Constants used in the base unit interface
    /// </summary>
    public class DeviceConstants
    {
        /// <summary>Key for Sensor MAS.</summary>
        public const string KeyMas = "Mas";

        /// <summary>Key for Sensor RF.</summary>
        public const string KeyRf = "Rf";

        /// <summary>Key for Sensor RF and MAS.</summary>
        public const string KeyRfMas = "RfMas";

        /// <summary>Key for Sensor MAM.</summary>
        public const string KeyMam = "Mam";

        /// <summary>Key for Sensor MAM and MAS.</summary>
        public const string KeyMamMas = "MamMas";

        /// <summary>Key for Sensor CT.</summary>
        public const string KeyCt = "Ct";

        /// <summary>Key for Sensor light.</summary>
        public const string KeyLight = "Light";

        /// <summary>Key for BaseUnit.</summary>
        public const string KeyBaseUnit = "BaseUnit";
    }
}
