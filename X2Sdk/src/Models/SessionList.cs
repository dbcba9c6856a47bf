using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents a list of all stored sessions on a base unit.
    /// </summary>
    public class SessionList : ReadOnlyCollection<KeyValuePair<string, DateTime>>
    {
        internal SessionList(IList<KeyValuePair<string, DateTime>> list) : base(list)
        {
        }
    }
}
