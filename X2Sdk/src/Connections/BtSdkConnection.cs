using HidLib.Bth;
using X2Sdk.Communication;
using X2Sdk.Communication.General;

namespace X2Sdk.Connections
{
    /// <summary>
    /// The connection to a base unit over BT
    /// </summary>
    
    public class BtSdkConnection : UsbSdkConnection
    {        
        /// <summary>
        /// Accepts only a BthDevice; all behaviour comes from UsbSdkConnection.
        /// </summary>
        internal BtSdkConnection(BthDevice device)
            : base(device)
        {
        }
    }
} 
