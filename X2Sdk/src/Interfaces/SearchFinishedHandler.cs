using System.Collections.ObjectModel;

namespace X2Sdk.Interfaces
{
    /// <summary>
    /// Handles the end of a base unit search with the units found.
    /// </summary>
    public delegate void SearchFinishedHandler(ReadOnlyCollection<IDiscoveredBaseUnit> baseUnits);
}
