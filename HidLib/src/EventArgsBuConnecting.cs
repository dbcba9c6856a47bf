using System;

namespace HidLib
{
    public class EventArgsBuConnecting : EventArgs
    {
        /// <summary>
        /// Name of the base unit being connected.
        /// </summary>
        public string Name { get; private set; }

        public EventArgsBuConnecting(string name)
        {
            Name = name;
        }
    }
}
