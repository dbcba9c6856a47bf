using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;

using InTheHand.Net.Sockets;

namespace HidLib.Bth
{
    using Timer = System.Timers.Timer;

    /// <summary>
    /// Runs the discovery loop for base units and reports its progress to the manager. Only one
    /// Start loop runs at a time; Stop, or a scan timeout, ends it.
    /// </summary>
    internal class BaseunitScanner
    {
        #region private members

        /// <summary>
        /// A device counts as a base unit only if its name begins with this exact text, dash
        /// included. The culture-sensitive StartsWith overload is used.
        /// </summary>
        private const string baseunitPrefix = "X2 Base Unit – ";
        /// <summary>
        /// 30000 ms = 30 s allowed for one discovery. If it runs over, the whole scanner stops, not
        /// just this attempt.
        /// </summary>
        private const double maxTimeout = 30000; // milliseconds
        private const int maxDevices = 10;
        /// <summary>
        /// The pause between cycles, up to 1 s. CancelScanWaiter can end it early.
        /// </summary>
        private const int retryInterval = 1; // seconds; between subsequence scan for base units when base unit not found previously

        private Timer timer;
        private bool scanning;
        private readonly BthDeviceManager manager;

        #endregion private members

        /// <summary>
        /// Gets the arrival counter indicating the number tries when looking for devices.
        /// </summary>
        public int Tries { get; private set; }

        public bool Active { get; private set; }

        public bool Scanning
        {
            get { return scanning; }
            private set
            {
                scanning = value;
                NotifyScanStatusChanged();
            }
        }

        public BaseunitScanner(BthDeviceManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Stop scanning forever.
        /// 
        /// This method is garanteed to stop scanning, then kill active scan timer and make the scanner 
        /// inactive afterwards to prevent scan cancelation notify event triggering again.
        /// </summary>
        public void Stop()
        {
            // Active is cleared first. This mutes the notifications below, which all check Active,
            // and makes the Start loop exit after its current step.
            Active = false;
            // Wakes a Start loop that is waiting between cycles, so it sees Active is false
            // without waiting out the interval.
            CancelScanWaiter();
            StopTimeoutTimer();

            if (Scanning)
            {
                Scanning = false;
            }
        }

        /// <summary>
        /// Continuously scan for baseunits forever.
        /// </summary>
        public void Start()
        {
            // The lock covers only the check-and-set, so two concurrent callers cannot both enter
            // the loop.
            lock (lockActive)
            {
                if (Active)
                {
                    return;
                }

                Active = true;
            }

            // Start blocks the calling thread until Stop is called or a scan times out.
            Reset();

            while (Active)
            {
                List<BluetoothDeviceInfo> units = ScanBaseunits();

                // Active is checked again after each blocking step, because Stop may run on
                // another thread or from the timeout timer.
                if (!Active)
                {
                    return;
                }

                // Listeners get null, not an empty list, when nothing was found.
                NotifyBaseunitsDiscovered(units);

                if (!Active)
                {
                    return;
                }

                lock (lockWait)
                {
                    // lockWait is static, so a pulse from any scanner instance wakes this wait.
                    Monitor.Wait(lockWait, TimeSpan.FromSeconds(retryInterval));
                }
            }
        }

        #region private methods

        /// <summary>
        /// Sets the baseunit scanner back to initial state.
        /// </summary>
        private void Reset()
        {
            // A scan already in progress counts as the first try.
            Tries = Scanning ? 1 : 0;
            NotifyScanStatusChanged();

            CancelScanWaiter();
        }

        /// <summary>
        /// Cancel scan waiter to force immediate next scan cycle start.
        /// </summary>
        private static void CancelScanWaiter()
        {
            lock (lockWait)
            {
                Monitor.Pulse(lockWait);
            }
        }

        /// <summary>
        /// Scans baseunit bluetooth devices.
        /// </summary>
        /// <returns>List of found baseunit devices, otherwise null.</returns>
        private List<BluetoothDeviceInfo> ScanBaseunits()
        {
            // Returns null in three cases: discovery failed, no devices were found, or no name
            // matched.
            BluetoothDeviceInfo[] devices = ScanDevices();
            if (devices == null || devices.Length <= 0)
            {
                return null;
            }

            List<BluetoothDeviceInfo> units = FilterBaseunits(devices);
            return (units.Count == 0 ? null : units);
        }

        /// <summary>
        /// Scans for bluetooth devices.
        /// 
        /// NOTE: this method will block until found devices or thourough read timeout.
        /// </summary>
        /// <returns>List of found bluetooth devices.</returns>
        private BluetoothDeviceInfo[] ScanDevices()
        {
            // Counted before discovery, so the first scan after Reset makes Tries 1.
            Tries++;
            Scanning = true;

            StartTimeoutTimer();
            // Blocks for the whole discovery. Meanwhile the timer thread may call Stop.
            BluetoothDeviceInfo[] devices = DiscoverDevices();
            StopTimeoutTimer();

            Scanning = false;

            return devices;
        }

        /// <summary>
        /// Initiates a bluetooth discovery.
        /// </summary>
        /// <returns>List of found bluetooth devices.</returns>
        private static BluetoothDeviceInfo[] DiscoverDevices()
        {
            try
            {
                log.Debug("DiscoverDevices");
                var client = new BluetoothClient();
                // Returns at most maxDevices (10) entries. A failure becomes null so the loop
                // simply retries.
                BluetoothDeviceInfo[] result = client.DiscoverDevices(maxDevices);
                log.Debug("DiscoverDevices ready");
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts valid baseunits from specified bluetooth device list.
        /// </summary>
        /// <param name="devices">List of bluetooth devices to filter from.</param>
        /// <returns>List of valid baseunits.</returns>
        private static List<BluetoothDeviceInfo> FilterBaseunits(IEnumerable<BluetoothDeviceInfo> devices)
        {
            // Devices with a null or empty name are dropped.
            return devices.Where(device => IsBaseunitName(device.DeviceName)).ToList();
        }

        /// <summary>
        /// Whether the specified bluetooth device name constitute a bsaeunit name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns>True if name constitutes a baseunit name, otherwise false.</returns>
        internal static bool IsBaseunitName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.StartsWith(baseunitPrefix);
        }

        #region timeout timer

        /// <summary>
        /// Starts a scan timeout countdown timer to abort scanning when it does not end within max timeout.
        /// </summary>
        private void StartTimeoutTimer()
        {
            timer = new Timer(maxTimeout);
            timer.Elapsed += OnTimeElapsed;
            timer.Enabled = true;
            timer.Start();
        }

        /// <summary>
        /// Stops a scan timeout countdown timer.
        /// </summary>
        private void StopTimeoutTimer()
        {
            if (timer != null && timer.Enabled)
            {
                timer.Stop();
                timer.Enabled = false;
            }
        }

        /// <summary>
        /// Executed when swan timeout timer elapsed.
        /// </summary>
        private void OnTimeElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            StopTimeoutTimer();

            // A timer that fires after the scan has finished is ignored.
            if (!scanning)
            {
                return;
            }

            NotifyScanningTimedOut();

            Stop();
        }

        #endregion timeout timer

        #region notify listeners

        private void NotifyScanningTimedOut()
        {
            if (Active && manager != null)
            {
                manager.OnScanningTimedOut();
            }
        }

        private void NotifyScanStatusChanged()
        {
            if (Active && manager != null)
            {
                manager.OnScanStatusChanged();
            }
        }

        private void NotifyBaseunitsDiscovered(List<BluetoothDeviceInfo> units)
        {
            if (Active && manager != null)
            {
                manager.OnBaseunitsChanged(units);
            }
        }

        #endregion notify listeners

        // ReSharper disable once InconsistentNaming
        private static readonly object lockWait = new object();
        // ReSharper disable once InconsistentNaming
        private static readonly object lockActive = new object();

        #endregion private methods

        // ReSharper disable once InconsistentNaming
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
    }
}
