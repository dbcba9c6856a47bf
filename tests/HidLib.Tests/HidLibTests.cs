using System.Threading;
using HidLib.Bth;
using Xunit;

namespace HidLib.Tests
{
    public class HidLibTests
    {
        /// <summary>
        /// The host asks for a base unit by address on a machine without a Bluetooth radio: the
        /// manager makes no attempt and reports the connect as canceled.
        /// </summary>
        [Fact]
        public void ConnectAddrWithoutRadioIsCanceled()
        {
            var manager = new BthDeviceManager();
            var canceled = new ManualResetEventSlim();
            manager.ConnectionCanceled += (sender, e) => canceled.Set();
            manager.Start();
            try
            {
                Assert.False(manager.Capable);
                manager.ConnectAddr("00:11:22:AA:BB:CC", false);
                Assert.True(canceled.Wait(5000));
                Assert.False(manager.Connected);
            }
            finally
            {
                manager.Dispose();
            }
        }
    }
}
