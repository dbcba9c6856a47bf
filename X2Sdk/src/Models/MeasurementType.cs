namespace X2Sdk.Models
{
    /// <summary>
    /// The kind of a measurement.
    /// </summary>
    public enum MeasurementType
    {
        Single,
        Continuous
    }
}
