/*
 * Carries one ILinkDevice, set in the constructor and read-only from outside.
 */
using System;

namespace HidLib
{
    public class EventArgsLinkConnectivity : EventArgs
    {
        public ILinkDevice LinkDevice { get; private set; }

        public EventArgsLinkConnectivity(ILinkDevice linkDevice)
        {
            LinkDevice = linkDevice;
        }
    }
}
