/*
 * Parses a debug message whose whole remaining payload is UTF-8 text; the type is receive-only, so
 * Serialize throws.
 */
using System;
using System.Text;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
    internal class DebugMessageParameters : ICommandParameters
    {
        public string MessageString { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            throw new NotImplementedException();
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            // No length prefix: the text runs from the current position to the end of the payload,
            // so no other field may follow it.
            var messageStringLength = reader.Length - reader.Position;
            var messageBytes = reader.ReadBytes((int) messageStringLength);
            MessageString = Encoding.UTF8.GetString(messageBytes);
        }

        #endregion
    }
}
