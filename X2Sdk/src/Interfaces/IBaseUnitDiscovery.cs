using System;
using System.Windows.Threading;

namespace X2Sdk.Interfaces
{
    /// <summary>
    /// Searches for base units; SearchFinished is raised on the dispatcher given to StartSearch.
    /// </summary>
    public interface IBaseUnitDiscovery
    {
        bool IsSearching { get; }

        /// <summary>
        /// The type of the IDiscoveredBaseUnit instances this discovery finds.
        /// </summary>
        Type DiscoveredBaseUnitType { get; }

        void StartSearch(Dispatcher dispatcher);

        void CancelSearch();

        event SearchFinishedHandler SearchFinished;
    }
}
