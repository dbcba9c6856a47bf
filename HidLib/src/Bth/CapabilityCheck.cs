/*
 * Polls every second for any Bluetooth radio and reports to the manager through
 * OnCapabilityChanged. It reports when the result changes, and also on the first result after each
 * Start. Results come from timer callbacks and from Start and Stop on other threads, with
 * capabilityLock guarding the shared state.
 */
using System;
using System.Linq;
using System.Timers;
using InTheHand.Net.Bluetooth;

namespace HidLib.Bth
{
    class CapabilityCheck
    {
        /// <summary>
        /// Milliseconds, as System.Timers.Timer expects.
        /// </summary>
        private const int retryInterval = 1000;
        private Timer timer;
        /// <summary>
        /// Set by Start so that the next result notifies the manager even if it is unchanged.
        /// </summary>
        private bool startedNewCheck;
        private bool capable;
        private static readonly object capabilityLock = new object();

        private readonly BthDeviceManager manager;

        public bool Capable
        {
            get { return capable; }
            private set
            {
                bool notify;
                // Timer callbacks, Start and Stop set it from different threads; the change is
                // decided under the lock and reported outside it.
                lock (capabilityLock)
                {
                    bool oldCapable = capable;
                    capable = value;
                    // For example, if capable was already true and a radio is found again, there
                    // is no notification unless Start set startedNewCheck.
                    notify = startedNewCheck || capable != oldCapable;
                    startedNewCheck = false;
                }
                if (notify)
                {
                    NotifyCapabilityChanged();
                }
            }
        }

        public CapabilityCheck(BthDeviceManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// If the timer is already running, only the flag is set and the next tick reports.
        /// Otherwise the check runs immediately on the caller's thread before the timer starts.
        /// </summary>
        public void Start()
        {
            startedNewCheck = true;
            if (timer != null && timer.Enabled)
                return;

            Perform();
            timer = new Timer(retryInterval);
            timer.Elapsed += OnTimeElapsed;
            timer.Enabled = true;
            timer.Start();
        }

        /// <summary>
        /// Forces Capable to false before halting the timer, so a manager that saw a radio is told
        /// it is gone.
        /// </summary>
        public void Stop()
        {
            Capable = false;

            if (timer == null)
                return;            
            
            timer.Enabled = false;
            timer.Stop();
        }

        private void OnTimeElapsed(object sender, ElapsedEventArgs e)
        {
            Perform();
        }

        public void Perform()
        {
            Capable = AnyRadio();
        }

        /// <summary>
        /// Any exception from GetAllRadios counts as having no radio.
        /// </summary>
        internal static bool AnyRadio()
        {
            lock (capabilityLock)
            {
                BluetoothRadio[] all;
                try
                {
                    all = BluetoothRadio.GetAllRadios();
                }
                catch (Exception)
                {
                    return false;
                }
                return all != null && all.Any();
            }
        }

        private void NotifyCapabilityChanged()
        {
            if (manager != null)
            {
                manager.OnCapabilityChanged();
            }
        }
    }
}
