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
        /// port gives the simulated radio, so it is unset here. A unit's name instead of its address
        /// is canceled the same way.
        /// </summary>
        [Theory]
        [InlineData("00:11:22:AA:BB:CC")]
        [InlineData("X2 Base Unit")]
        public void ConnectAddrWithoutRadioIsCanceled(string address)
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
                manager.ConnectAddr(address, false);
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
