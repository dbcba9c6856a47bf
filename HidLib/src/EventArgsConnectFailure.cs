/*
 * Carries the name of the device that failed to connect and its exception, both fixed at
 * construction.
 */
using System;

namespace HidLib
{
    public class EventArgsConnectFailure : EventArgs
    {
        public string DeviceName { get; private set; }
        public Exception Exception { get; private set; }

        public EventArgsConnectFailure(string deviceName, Exception exception)
        {
            DeviceName = deviceName;
            Exception = exception;
        }
    }
}
