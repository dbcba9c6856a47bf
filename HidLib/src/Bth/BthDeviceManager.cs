/*
 * Keeps a shared list of Bluetooth base units and runs discovery and connection for them on
 * background threads. CapabilityCheck polls for a radio and reports back through
 * OnCapabilityChanged. The scanner, started by StartDiscovery, hands found devices to
 * OnBaseunitsChanged, which merges them into the static baseunitsSource keyed by address string.
 * ConnectAddr connects on its own thread and retries. Each BthDevice's link events set or clear
 * Baseunit and are re-raised as this class's events. Start must be called first, because discovery
 * and connecting return at once while Active is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using NLog;

namespace HidLib.Bth
{
    public class BthDeviceManager
    {
        public event EventHandler<EventArgsConnectFailure> ConnectionFailed;
        public event EventHandler<EventArgsLinkConnectivity> DeviceConnected;
        public event EventHandler<EventArgsLinkConnectivity> DeviceDisconnected;
        public event EventHandler ScanningTimedOut;
        public event EventHandler ScanStateChanged;
        public event EventHandler CapabilityChanged;
        public event EventHandler ConnectionCanceled;
        public event EventHandler BaseunitsChanged;

        public event EventHandler ActivationChanged;
        public event EventHandler ConnectingChanged;

        /// <summary>
        /// Seconds the retry loop in ConnectTo waits between attempts. A CancelReconnect pulse can
        /// cut the wait short.
        /// </summary>
        private const int retryInterval = 3;
        /// <summary>
        /// ConnectTo stops once ConnectTries &gt; maxRetries. With reconnect on and a radio
        /// present, attempts 1 to 6 run, and the loop ends after the sixth.
        /// </summary>
        private const int maxRetries = 5;
        /// <summary>
        /// Passed unchanged to every BthDevice built in CreateBthDevice.
        /// </summary>
        private const ushort vid = 0x24D9;
        private const ushort pid = 0x09CE;

        private bool active;
        /// <summary>
        /// Static, so every instance shares it. WaitAndStartDiscovery waits on this thread before
        /// starting a new scan.
        /// </summary>
        private static Thread scanThread;
        private Thread startThread;

        /// <summary>
        /// Set from the forced flag of the current connect request. It decides whether ConnectTo
        /// retries, and CancelReconnect clears it.
        /// </summary>
        private bool reconnect;
        /// <summary>
        /// Set around each ConnectTo run by OnConnectingChanged. WaitAndStartDiscovery holds back
        /// scanning while it is true.
        /// </summary>
        private bool connecting;

        /// <summary>
        /// lockConn lets only one connect thread run ConnectTo at a time. lockWait is the monitor
        /// for the retry wait. lockStartScan guards creation of startThread.
        /// </summary>
        private static readonly object lockConn = new object();
        private static readonly object lockWait = new object();
        private static readonly object lockStartScan = new object();
        /// <summary>
        /// Held for every use of baseunitsSource: the scanner, connect threads and the host reach it
        /// from different threads.
        /// </summary>
        private static readonly object lockSource = new object();

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keys are DeviceAddress.ToString(), so lookups by address must use that exact string
        /// form. It is static and shared by all instances.
        /// </summary>
        private static readonly Dictionary<string, BthDevice> baseunitsSource = new Dictionary<string, BthDevice>();
        /// <summary>
        /// Returns the live dictionary, not a copy, after disposed devices have been removed.
        /// Callers take lockSource around its use.
        /// </summary>
        private Dictionary<string, BthDevice> Baseunits
        {
            get
            {
                CleanDisposedDevices();
                return baseunitsSource;
            }
        }

        private readonly CapabilityCheck capabilityCheck;
        private readonly BaseunitScanner baseunitScanner;

        public bool Active
        {
            get { return this.active; }
            // Raises ActivationChanged on every assignment, even when the value does not change.
            private set
            {
                this.active = value;
                OnActivationChanged();
            }
        }
        public bool ScanInProgress
        {
            get { return baseunitScanner.Active; }
        }
        /// <summary>
        /// Set when a device reports its link connected, and cleared by Disconnect and by any
        /// device disconnect.
        /// </summary>
        public BthDevice Baseunit { get; private set; }
        public IEnumerable<BthDevice> BaseunitDevices
        {
            get
            {
                // A copy, so callers can enumerate it while other threads add or remove units.
                lock (lockSource)
                {
                    return Baseunits != null ? Baseunits.Values.ToList() : null;
                }
            }
        }

        public bool Connecting
        {
            get { return connecting; }
        }
        public bool Connected
        {
            get { return Baseunit != null && Baseunit.Connected; }
        }
        /// <summary>
        /// Reset to 0 for each ConnectAddr request. It only counts attempts made while a radio was
        /// present.
        /// </summary>
        public int ConnectTries { get; private set; }

        public int ScannerTries
        {
            get { return baseunitScanner == null ? 0 : baseunitScanner.Tries; }
        }

        public List<string> BaseunitNames
        {
            get
            {
                var result = new List<string>();
                if (Baseunits == null)
                    return result;

                foreach (var baseunit in BaseunitDevices)
                {
                    result.Add(baseunit.ToString());
                }
                return result;
            }
        }

        public bool Capable
        {
            get { return capabilityCheck.Capable; }
        }

        public bool Scanning
        {
            get { return baseunitScanner.Scanning; }
        }

        /// <summary>
        /// Both helpers get a back-reference to this manager, but neither does any work until
        /// Start.
        /// </summary>
        public BthDeviceManager()
        {
            capabilityCheck = new CapabilityCheck(this);
            baseunitScanner = new BaseunitScanner(this);
        }

        /// <summary>
        /// The first capability check runs synchronously inside capabilityCheck.Start, so
        /// CapabilityChanged can fire before this returns. Discovery is not started here.
        /// </summary>
        public void Start()
        {
            log.Debug("Starting Bluetooth");
            Active = true;
            capabilityCheck.Start();
        }
        /// <summary>
        /// Scanner events are dropped while inactive, so nothing is reported after Stop.
        /// </summary>
        internal void OnScanningTimedOut()
        {
            if (!Active)
                return;

            if (ScanningTimedOut != null)
            {
                ScanningTimedOut(this, null);
            }
        }
        internal void OnScanStatusChanged()
        {
            if (!Active)
                return;

            if (ScanStateChanged != null)
            {
                ScanStateChanged(this, null);
            }
        }
        /// <summary>
        /// On loss of the radio, tears down the connection, stops scanning and clears Baseunit.
        /// CapabilityChanged is raised whether or not a radio is present.
        /// </summary>
        internal void OnCapabilityChanged()
        {
            if (!Capable)
            {
                Disconnect();
                baseunitScanner.Stop();
                Baseunit = null;
            }
            if (CapabilityChanged != null)
            {
                CapabilityChanged(this, null);
            }
        }
        private void OnActivationChanged()
        {
            if (ActivationChanged != null)
            {
                ActivationChanged(this, null);
            }
        }
        private void OnConnectingChanged(string name)
        {
            if (ConnectingChanged != null)
            {
                ConnectingChanged(this, new EventArgsBuConnecting(name));
            }
        }
        /// <summary>
        /// Called with each scan result. BaseunitsChanged is raised even for a null or empty list.
        /// </summary>
        internal void OnBaseunitsChanged(List<BluetoothDeviceInfo> units)
        {
            AddScannedBaseunits(units);
            NotifyBaseunitsChanged();
        }
        /// <summary>
        /// For each found device, it first refreshes the stored name, then skips entries already
        /// held with the same name and equal Info. Anything else gets a new BthDevice, which
        /// AddBaseunit stores in place of any old entry at that address.
        /// </summary>
        private void AddScannedBaseunits(List<BluetoothDeviceInfo> units)
        {
            if (units == null || !units.Any())
                return;

            lock (lockSource)
            {
                foreach (var info in units)
                {
                    UpdateNameInSource(info);

                    if (ExistsBaseunit(info))
                        continue;

                    AddBaseunit(CreateBthDevice(info));
                }
            }
        }

        /// <summary>
        /// Only replaces a stored name that is itself an address string. For example, a stored name
        /// of 00:11:22:33:44:55 becomes the scanned name. A real stored name is kept. The existing
        /// Info object is changed in place, and the caller holds lockSource.
        /// </summary>
        private static void UpdateNameInSource(BluetoothDeviceInfo baseunitInfo)
        {
            if (baseunitInfo == null) return;
            string addr = baseunitInfo.DeviceAddress.ToString();

            if (!baseunitsSource.ContainsKey(addr)) return;

            BluetoothDeviceInfo info = baseunitsSource[addr].Info;
            string currentName = info.DeviceName;
            if (currentName.Equals(baseunitInfo.DeviceName)) return; //Same name

            if (!IsMacAddress(currentName)) return; //No mac-address

            log.Debug("Switching DeviceName from {0} to {1}", currentName, baseunitInfo.DeviceName);

            info.DeviceName = baseunitInfo.DeviceName;
        }

        /// <summary>
        /// If the address is already stored under the same name, the existing device is kept and
        /// the new one is not stored. Otherwise a new device whose name is only an address inherits
        /// the old name, and the old device is disconnected, unsubscribed and disposed before the
        /// new one is added. Monitor locks are re-entrant, so callers already holding lockSource do
        /// not block here.
        /// </summary>
        private void AddBaseunit(BthDevice baseunit)
        {
            if (baseunit == null) return;
            string addr = baseunit.Info.DeviceAddress.ToString();
            lock (lockSource)
            {
                if(baseunitsSource.ContainsKey(addr)) 
                {
                    string currentName = baseunitsSource[addr].Info.DeviceName;
                    if (currentName.Equals(baseunit.Info.DeviceName)) return;//Same name
                    if (IsMacAddress(baseunit.Info.DeviceName))
                       baseunit.Info.DeviceName = currentName;
                    RemoveBaseunit(baseunitsSource[addr]);
                }
                baseunitsSource.Add(addr, baseunit);
            }
            log.Debug("Added base unit to baseunitsSource");
        }
        
        /// <summary>
        /// True only when the address is stored, the names match and Info.Equals holds. A name
        /// change therefore makes AddScannedBaseunits store a fresh device.
        /// </summary>
        private static bool ExistsBaseunit(BluetoothDeviceInfo baseunit)
        {
            if (baseunit == null)
            {
                return false;
            }

            string addr = baseunit.DeviceAddress.ToString();
            if (!baseunitsSource.ContainsKey(addr))
                return false;

            var bthDevice = baseunitsSource[addr];

            if(bthDevice.Info.DeviceName != baseunit.DeviceName)
                return false;

            return bthDevice.Info.Equals(baseunit);
        }

        /// <summary>
        /// Only devices that are not connected are removed, so a live connection survives a new
        /// scan. The loop walks a copy because RemoveBaseunit changes the dictionary.
        /// </summary>
        private void ClearBaseunits()
        {
            log.Debug("Clear baseunitsSource");
            lock (lockSource)
            {
                var deviceList = new List<BthDevice>(baseunitsSource.Values);
                foreach (var device in deviceList)
                {
                    if (!device.Connected)
                        RemoveBaseunit(device);
                }
            }
        }

        /// <summary>
        /// Callers hold lockSource. Removing the handlers means a disposed device no longer raises
        /// events into this manager. The log names the calling method, taken from the stack frame.
        /// </summary>
        private void RemoveBaseunit(BthDevice baseunit)
        {
            if (baseunit == null)
                return;

            log.Debug("RemoveBaseunit for {0} (Id {1}) called from " + new System.Diagnostics.StackFrame(1).GetMethod().Name,
                baseunit.Info == null ? "null info" : baseunit.Info.DeviceName, baseunit.Id);

            if (baseunit.Connected)
                baseunit.Disconnect();

            baseunit.ConnectionFailed -= BthDeviceConnectionFailed;
            baseunit.LinkConnected -= BthDeviceLinkConnected;
            baseunit.LinkDisconnected -= BthDeviceLinkDisconnected;

            string addr = baseunit.Info.DeviceAddress.ToString();
            baseunitsSource.Remove(addr);
            baseunit.Dispose();

            log.Debug("Removed device from baseunitsSource");
        }

        /// <summary>
        /// Walks a copy for the same reason as ClearBaseunits. It runs on every read of Baseunits.
        /// </summary>
        private void CleanDisposedDevices()
        {
            lock (lockSource)
            {
                var deviceList = new List<BthDevice>(baseunitsSource.Values);
                foreach (var device in deviceList)
                {
                    if (device.IsDisposed)
                        RemoveBaseunit(device);
                }
            }
        }

        /// <summary>
        /// Does nothing if a scan thread is alive with an active scanner. lockStartScan keeps two
        /// callers from both creating a waiter thread, and a call made while a waiter is still
        /// alive is ignored.
        /// </summary>
        public void StartDiscovery()
        {
            if (!Active) return;

            if (ThreadIsRunning(scanThread) && baseunitScanner.Active)
            {
                return;
            }

            lock (lockStartScan)
            {
                if (ThreadIsRunning(startThread))
                {
                    return;
                }

                startThread = new Thread(WaitAndStartDiscovery) { Name = "BluetoothWaitStartDiscovery", IsBackground = true };
                startThread.Start();
            }
        }

        /// <summary>
        /// Polls every 300 ms until the previous scan thread has ended and no connection is in
        /// progress. Then it drops disconnected units, so the list reflects only the new scan, and
        /// starts the scanner.
        /// </summary>
        private void WaitAndStartDiscovery()
        {
            while (ThreadIsRunning(scanThread) || Connecting)
            {
                Thread.Sleep(300);
            }

            ClearBaseunits();
            StartScanner();
        }

        private static bool ThreadIsRunning(Thread thread)
        {
            return thread != null && thread.IsAlive;
        }

        private void StartScanner()
        {
            log.Info("StartScanner");
            scanThread = new Thread(() => baseunitScanner.Start()) { Name = "BluetoothDiscovery", IsBackground = true };
            scanThread.Start();
        }

        public void StopDiscovery()
        {
            log.Info("StopDiscovery");
            if (baseunitScanner.Active)
            {
                baseunitScanner.Stop();
            }
        }

        /// <summary>
        /// Returns at once. The outcome is reported only through the connection events and
        /// ConnectionCanceled.
        /// </summary>
        public void ConnectAddr(string macAddress, bool forced)
        {
            var thread = new Thread(() => ConnectAddrAsync(macAddress, forced)) { Name = "ConnectBaseUnitByAddr", IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// forced lets the request past the capability test here, but ConnectTo still attempts only
        /// while capabilityCheck.Capable is true.
        /// </summary>
        private void ConnectAddrAsync(string macAddress, bool forced)
        {
            try
            {
                if (!Active) return;

                if (!Capable && !forced)
                    return;

                if (string.IsNullOrEmpty(macAddress))
                    return;

                if (!IsMacAddress(macAddress))
                    return;

                if (ConnectedTo(macAddress))
                    return;

                // Disconnect calls CancelReconnect, which clears reconnect and pulses lockWait. A
                // ConnectTo loop still holding lockConn then exits, so this thread can take the
                // lock without waiting out that loop's retries.
                Disconnect();

                lock (lockConn)
                {
                    reconnect = forced;
                    ConnectTries = 0;
                    ConnectTo(macAddress);
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns, so ConnectionCanceled is
                // raised whenever no connected device exists for the address. GetBthDevice here
                // can create and store a device for a parseable address that was not yet known.
                BthDevice dev = GetBthDevice(macAddress);
                if(dev == null || !dev.Connected)
                    OnConnectionCanceled();
            }
        }

        /// <summary>
        /// Accepts six hex pairs, each followed by ':' or '-' (the separators may be mixed), or
        /// twelve bare hex digits. Both 00-11-22-33-44-55 and 001122334455 match. Regex.IsMatch
        /// throws on a null input.
        /// </summary>
        private static bool IsMacAddress(string input)
        {
            var regex = new Regex("^([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})$|^[0-9A-Fa-f]{12}$");
            return regex.IsMatch(input);
        }

        /// <summary>
        /// Uses a case-sensitive string comparison, so addr must be in the same form as
        /// BluetoothAddress.ToString().
        /// </summary>
        public bool ConnectedTo(string addr)
        {
            if (Baseunit == null)
                return false;

            string baseAddr = Baseunit.Info.DeviceAddress.ToString();
            return Connected && baseAddr.Equals(addr);
        }

        /// <summary>
        /// Returns the address of the first device whose name matches exactly, or null.
        /// </summary>
        public string GetMacAddr(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            foreach (var dev in BaseunitDevices)
            {
                if (dev.Info.DeviceName.Equals(name))
                {
                    return dev.Info.DeviceAddress.ToString();
                }
            }
            return null;
        }
        /// <summary>
        /// Runs under lockConn. The loop ends early if any unit, even another one, is already
        /// connected. Without reconnect only the first pass tries: for example, ConnectTries goes 0
        /// to 1, and then !reconnect breaks. If no radio is present on that pass, ConnectTries
        /// stays 0 and no attempt is made.
        /// </summary>
        private void ConnectTo(string macAddress)
        {
            var baseunit = GetBthDevice(macAddress);
            if (baseunit == null)
                return;

            OnConnectingChanged(baseunit, true);

            log.Debug("Starts connection to " + macAddress);

            while (Active)
            {
                if (AnyBaseunitConnected())
                    break;

                try
                {
                    if (reconnect || ConnectTries == 0)
                    {
                        if (capabilityCheck.Capable)
                        {
                            ConnectTries++;
                            log.Debug("Tries ({0}) to connect", ConnectTries);
                            baseunit.Connect();
                            log.Debug("Tried connect done", ConnectTries);
                        }
                    }
                }
                catch (Exception) { }

                if (baseunit.Connected || !reconnect || !Active || ConnectTries > maxRetries)
                    break;

                // Wait releases lockWait while blocked, so CancelReconnect can pulse it and end
                // the wait early.
                lock (lockWait)
                {
                    Monitor.Wait(lockWait, TimeSpan.FromSeconds(retryInterval));
                }
            }
            log.Debug((baseunit.Connected ? "Connection done to " : "Connection did not succeed to ") + macAddress + " for id " + baseunit.Id);
            OnConnectingChanged(baseunit, false);
        }
        /// <summary>
        /// Tries an exact key lookup first. Otherwise it builds, subscribes and stores a new device
        /// from the parsed address. Constructor errors are written to the console and give null.
        /// </summary>
        private BthDevice GetBthDevice(string macAddr)
        {
            if (macAddr == null) return null;
            lock (lockSource)
            {
                if (Baseunits.ContainsKey(macAddr))
                {
                    return Baseunits[macAddr];
                }
            }

            // A string that is no address (e.g. a unit's name) finds no device.
            BluetoothAddress btMacAddr;
            if (!BluetoothAddress.TryParse(macAddr, out btMacAddr)) return null;

            BluetoothDeviceInfo info = null;
            try
            {
                info = new BluetoothDeviceInfo(btMacAddr);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            if (info == null) return null;


            BthDevice baseunit = CreateBthDevice(info);
            AddBaseunit(baseunit);
            return baseunit;
        }

        /// <summary>
        /// The manager's handlers attached here are removed again in RemoveBaseunit.
        /// </summary>
        private BthDevice CreateBthDevice(BluetoothDeviceInfo info) 
        {
            BthDevice result = new BthDevice(info, vid, pid);

            result.ConnectionFailed += BthDeviceConnectionFailed;
            result.LinkConnected += BthDeviceLinkConnected;
            result.LinkDisconnected += BthDeviceLinkDisconnected;

            return result;
        }
        private bool AnyBaseunitConnected()
        {
            foreach (var baseunit in BaseunitDevices)
            {
                if (baseunit.Connected)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A device with no Info is treated as a failed connection: the flag is cleared, everything
        /// is disconnected and DeviceDisconnected is raised, with no ConnectingChanged. Otherwise
        /// the ConnectingChanged event carries only the device name.
        /// </summary>
        private void OnConnectingChanged(BthDevice baseunit, bool isConnecting)
        {
            if (baseunit == null) 
                return;
            
            if (baseunit.Info == null)
            {
                connecting = false;
                Disconnect();
                OnBthDeviceDisconnected(baseunit);
                return;
            }
            connecting = isConnecting;

            OnConnectingChanged(baseunit.Info.DeviceName);
        }

        /// <summary>
        /// Stop runs first so scanning and connecting are halted before the devices are disposed.
        /// The dictionary is static, so clearing it empties it for every instance.
        /// </summary>
        public void Dispose()
        {
            Stop();
            lock (lockSource)
            {
                foreach (var baseunit in Baseunits.Values)
                {
                    baseunit.Dispose();
                }
                baseunitsSource.Clear();
            }
            log.Debug("Cleared baseunitsSource");
        }

        /// <summary>
        /// Active goes false first, so ConnectTo's loop and the scanner events stop.
        /// capabilityCheck.Stop sets Capable to false, which can call OnCapabilityChanged and
        /// disconnect again.
        /// </summary>
        public void Stop()
        {
            log.Debug("Stopping Bluetooth");
            Active = false;
            Disconnect();
            baseunitScanner.Stop();
            capabilityCheck.Stop();
        }

        /// <summary>
        /// True if at least one connected device was disconnected. Baseunit is cleared in every
        /// case.
        /// </summary>
        public bool Disconnect()
        {
            CancelReconnect();
            var disconnected = false;
            foreach (var baseunit in BaseunitDevices)
            {
                if (baseunit.Connected)
                {
                    baseunit.Disconnect();
                    disconnected = true;
                }
            }
            Baseunit = null;
            log.Debug("BaseUnit = null by Disconnect");
            return disconnected;
        }

        /// <summary>
        /// Clears the retry flag and wakes a ConnectTo waiting on lockWait, so its loop ends at the
        /// next check.
        /// </summary>
        public void CancelReconnect()
        {
            reconnect = false;
            lock (lockWait)
            {
                Monitor.Pulse(lockWait);
            }
        }
        /// <summary>
        /// The device becomes Baseunit and is ensured in the dictionary, where AddBaseunit keeps
        /// the same object if it is already stored. BaseunitsChanged is raised before
        /// DeviceConnected.
        /// </summary>
        private void BthDeviceLinkConnected(object sender, EventArgsLinkConnectivity args)
        {
            if (args == null)
                return;
            BthDevice device = (BthDevice)args.LinkDevice;
            if (device == null)
                return;

            log.Debug("BthDeviceLinkConnected setting BaseUnit = " + device.Info.DeviceName + "(Id = " + device.Id + ")");
            Baseunit = device;
            AddBaseunit(Baseunit);
            NotifyBaseunitsChanged();
            NotifyBaseunitConnected(args);
        }
        private void NotifyBaseunitsChanged()
        {
            if (BaseunitsChanged == null) return;

            BaseunitsChanged(this, null);
        }
        private void NotifyBaseunitConnected(EventArgsLinkConnectivity args)
        {
            if (DeviceConnected == null) return;

            DeviceConnected(this, args);
        }

        private void BthDeviceLinkDisconnected(object sender, EventArgsLinkConnectivity args)
        {
            log.Debug("BthDeviceLinkDisconnected");

            if (args == null)
                return;
            BthDevice device = (BthDevice)args.LinkDevice;
            if (device == null)
                return;

            OnBthDeviceDisconnected(device);
        }
        /// <summary>
        /// Clears Baseunit no matter which device disconnected.
        /// </summary>
        private void OnBthDeviceDisconnected(BthDevice device)
        {
            log.Debug("OnBthDeviceDisconnected setting BaseUnit = null");
            Baseunit = null;
            if (DeviceDisconnected == null)
                return;
            DeviceDisconnected(this, new EventArgsLinkConnectivity(device));
        }

        /// <summary>
        /// Forwards the device's arguments unchanged, with the manager as sender.
        /// </summary>
        private void BthDeviceConnectionFailed(object sender, EventArgsConnectFailure args)
        {
            if (ConnectionFailed == null)
                return;
            ConnectionFailed(this, args);
        }
        private void OnConnectionCanceled()
        {
            if (ConnectionCanceled == null) return;
            ConnectionCanceled(this, null);
        }
    }
}
