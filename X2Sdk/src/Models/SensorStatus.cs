namespace X2Sdk.Models
{
    /// <summary>
    /// The state of a sensor attached to the base unit.
    /// </summary>
    public enum SensorStatus
    {
        Disconnected,
        NotReady,
        Ready
    }
}
