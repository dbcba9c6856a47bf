/*
 * Request body for the ProbeMode command: one mode byte after the command id, so the message is 3
 * bytes when the id takes 2. Send-only, so Deserialize throws.
 */
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
    /// <summary>
    /// Used with the ProbeMode command.
    /// </summary>
    internal class ProbeModeParameters : ICommandParameters
    {
        public ProbeModeParameters(byte mode)
        {
            Mode = mode;
        }

        public byte Mode { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            writer.Write(Mode);
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            throw new System.NotImplementedException();
        }

        #endregion
    }
}
