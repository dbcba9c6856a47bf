namespace X2Sdk.Connections
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Threading;
    using HidLib;
    using NLog;

    /// <summary>
    /// Represents a class that continuously watch for X2 USB devices.
    /// </summary>
    public class UsbConnectionManager
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private const ushort vidSelvoDor = 0x24D9;
        private const ushort pidBaseUnit = 0x09CE;

        /// <summary>
        /// Dispatcher.CurrentDispatcher belongs to the thread that runs this static initializer.
        /// Both events are later posted to that thread, so it must be one that pumps messages, or
        /// the handlers never run.
        /// </summary>
        private static readonly UsbConnectionManager instance = new UsbConnectionManager(Dispatcher.CurrentDispatcher);

        private readonly Dispatcher dispatcher;

        /// <summary>
        /// Only HID devices with this vendor id and this single product id are reported; any other
        /// device never reaches the handlers.
        /// </summary>
        private readonly HidDeviceManager deviceManager = new HidDeviceManager(
            vidSelvoDor,
            new List<ushort> { pidBaseUnit },
            default(CommunicationProtocolMode));

        /// <summary>
        /// Keyed by HID path name, so there is at most one connection per device path. Changes (on the
        /// device manager's thread) and copies for callers are locked on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, UsbSdkConnection> connections = new Dictionary<string, UsbSdkConnection>();

        private Action<UsbSdkConnection> connectionAvailable;

        private Action<UsbSdkConnection> connectionUnavailable;

        private UsbConnectionManager(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            this.deviceManager.DeviceConnected += this.DeviceManager_DeviceConnected;
            this.deviceManager.DeviceDisconnected += this.DeviceManager_DeviceDisconnected;
            // The handlers are attached before Start so that no notification raised once watching
            // begins is lost.
            this.deviceManager.Start();
        }

        /// <summary>
        /// Occurs when an connection is available. This event will be invoked in the class's dispatcher's main thread.
        /// </summary>
        public event Action<UsbSdkConnection> ConnectionAvailable
        {
            add { this.connectionAvailable += value; }
            remove { this.connectionAvailable -= value; }
        }

        /// <summary>
        /// Occurs when an connection is no longer available. This event will be invoked in the class's dispatcher's main thread.
        /// </summary>
        public event Action<UsbSdkConnection> ConnectionUnavailable
        {
            add { this.connectionUnavailable += value; }
            remove { this.connectionUnavailable -= value; }
        }

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static UsbConnectionManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Gets the currently available base units.
        /// </summary>
        public ReadOnlyCollection<UsbSdkConnection> AvailableConnections
        {
            // Returns a copy. Later connects and disconnects do not change a collection a caller
            // already holds.
            get
            {
                lock (this.connections)
                {
                    return this.connections.Values.ToList().AsReadOnly();
                }
            }
        }

        private void DeviceManager_DeviceDisconnected(object sender, EventArgsLinkConnectivity e)
        {
            var hidDevice = e.LinkDevice as HidDevice;
            if (hidDevice == null)
            {
                return;
            }

            log.Info("USB device with path {0} disconnected.", hidDevice.PathName);

            UsbSdkConnection c;
            // An unknown path yields null, which ends the handler, so a repeated disconnect
            // notification raises nothing.
            this.connections.TryGetValue(hidDevice.PathName, out c);
            if (c == null)
            {
                return;
            }

            log.Info("Closing USB connection to {0}.", hidDevice.PathName);
            // The connection is closed and removed before subscribers hear of it, so
            // ConnectionUnavailable always delivers a closed connection.
            c.Close();

            lock (this.connections)
            {
                this.connections.Remove(hidDevice.PathName);
            }

            if (this.connectionUnavailable != null)
            {
                // BeginInvoke only queues the call. The handler runs later on the dispatcher
                // thread, possibly after the dictionary has changed again.
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.connectionUnavailable, c);
            }
        }

        private void DeviceManager_DeviceConnected(object sender, EventArgsLinkConnectivity e)
        {
            var hidDevice = e.LinkDevice as HidDevice;
            if (hidDevice == null)
            {
                return;
            }

            log.Info("USB device with path {0} connected.", hidDevice.PathName);

            // A repeated connect for a path already held is ignored, so ConnectionAvailable fires
            // once per path until that path disconnects.
            if (this.connections.ContainsKey(hidDevice.PathName))
            {
                return;
            }

            var c = new UsbSdkConnection(hidDevice);
            lock (this.connections)
            {
                this.connections.Add(hidDevice.PathName, c);
            }

            if (this.connectionAvailable != null)
            {
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.connectionAvailable, c);
            }
        }
    }
}
