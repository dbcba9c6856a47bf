using System;
using System.Threading;
using HidLib.Bth;
using Xunit;

namespace HidLib.Tests
{
    [Collection("Frames")]
    public class HidLibTests
    {
        /// <summary>
        /// The host asks for a base unit by address on a machine without a Bluetooth radio: the
        /// manager makes no attempt and reports the connect as canceled. The frame instrument's
        /// port gives the simulated radio, so it is unset here.
        /// </summary>
        [Fact]
        public void ConnectAddrWithoutRadioIsCanceled()
        {
            string port = Environment.GetEnvironmentVariable("INSTRUMENT_FRAME_PORT");
            Environment.SetEnvironmentVariable("INSTRUMENT_FRAME_PORT", null);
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
                Environment.SetEnvironmentVariable("INSTRUMENT_FRAME_PORT", port);
            }
        }
    }
}
