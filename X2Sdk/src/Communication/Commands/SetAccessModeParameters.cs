/*
 * Request body for the SetAccessMode command: one signed mode byte after the command id.
 * Send-only, so Deserialize throws.
 */
using System;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
    /// <summary>
    /// Used with the SetAccessMode command.
    /// </summary>
    internal class SetAccessModeParameters : ICommandParameters
    {
        public SetAccessModeParameters(sbyte mode)
        {
            Mode = mode;
        }

        public sbyte Mode { get; set; }

        /// <summary>
        /// The mode that UsbSdkConnection.Open sets.
        /// </summary>
        public const sbyte Offline = 1;

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            writer.Write(Mode);
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
