/*
 * Start creates a repeating 5000 ms timer wired to OnTimeElapsed, and Stop halts and disposes it.
 */
using System.ComponentModel;
using System.Timers;

namespace HidLib.Bth
{
    class CheckAvailability : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private const int interval = 5000;
        private Timer timer;

        public void Start(BthDevice baseUnit)
        {
            timer = new Timer(interval);
            timer.Elapsed += OnTimeElapsed;
            timer.Enabled = true;
            timer.Start();
        }

        /// <summary>
        /// Needs a prior Start; otherwise timer is null.
        /// </summary>
        public void Stop()
        {
            timer.Enabled = false;
            timer.Stop();
            timer.Dispose();
        }
        private static void OnTimeElapsed(object sender, ElapsedEventArgs e)
        {
        }
    }
}
