namespace X2Sdk.Models
{
    /// <summary>
    /// How a sensor measures.
    /// </summary>
    public enum SensorType
    {
        Single,
        Continuous
    }
}
