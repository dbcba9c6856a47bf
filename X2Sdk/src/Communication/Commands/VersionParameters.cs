/*
 * Parses the reply to the version request, which BuCommands.GetVersion gets through GetParameters;
 * receive-only.
 */
using System;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
    /// <summary>
    /// Used with the Version command.
    /// </summary>
    internal class VersionParameters : ICommandParameters
    {
        public uint ProtocolVersion { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            throw new NotImplementedException();
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            // Reads exactly 4 bytes; a shorter body fails in the reader.
            ProtocolVersion = reader.ReadUInt32();
        }

        #endregion
    }
}
