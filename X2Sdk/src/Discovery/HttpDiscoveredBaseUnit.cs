using System.Net;
using X2Sdk.Interfaces;

namespace X2Sdk.Discovery
{
    /// <summary>
    /// Represents a base unit found by HTTP discovery.
    /// </summary>
    public class HttpDiscoveredBaseUnit : IDiscoveredBaseUnit
    {
        private readonly string name;
        private readonly IPAddress address;

        /// <summary>
        /// Gets the name of the base unit.
        /// </summary>
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Gets the IP address of the base unit.
        /// </summary>
        public IPAddress Address
        {
            get
            {
                return this.address;
            }
        }

        /// <summary>
        /// Only discovery code creates instances. Neither argument is checked.
        /// </summary>
        internal HttpDiscoveredBaseUnit(string name, IPAddress address)
        {
            this.name = name;
            this.address = address;
        }
    }
}
