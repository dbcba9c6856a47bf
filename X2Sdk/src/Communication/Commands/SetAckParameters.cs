/*
 * Request body for the SetAck command: a 16-bit acknowledge interval written after the command id.
 * Send-only, so Deserialize throws.
 */
using System;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
    /// <summary>
    /// Used with the SetAck command.
    /// </summary>
    internal class SetAckParameters : ICommandParameters
    {
        public SetAckParameters(ushort ackInterval)
        {
            AckInterval = ackInterval;
        }

        public ushort AckInterval { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            // The value is written as 2 bytes, so intervals above 65535 cannot be expressed.
            writer.Write(AckInterval);
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
