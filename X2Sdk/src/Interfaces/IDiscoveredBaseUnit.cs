namespace X2Sdk.Interfaces
{
    /// <summary>
    /// A base unit found by a discovery.
    /// </summary>
    public interface IDiscoveredBaseUnit
    {
        string Name { get; }
    }
}
