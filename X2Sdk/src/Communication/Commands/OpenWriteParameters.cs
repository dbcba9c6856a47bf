/*
 * Builds the request bodies for a file write: OpenWrite sends the name and total length, WriteNext
 * sends raw data chunks, and CloseFile sends a CRC32. All three types are send-only, so
 * Deserialize throws.
 */
using System;
using System.Text;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
    /// <summary>
    /// Used with the OpenWrite command.
    /// </summary>
    internal class OpenWriteParameters : ICommandParameters
    {
        public OpenWriteParameters(string fileName, uint fileLength)
        {
            FileName = fileName;
            FileLength = fileLength;
        }

        public string FileName { get; set; }
        public uint FileLength { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            // not null terminated!
            var fileNameBytes = Encoding.UTF8.GetBytes(FileName);
            writer.Write(fileNameBytes);
            // The 4-byte length follows the name directly, so the name can only be told apart as
            // all but the last 4 bytes; for example "a.txt" with length 100 gives 5 name bytes and
            // then 4 length bytes.
            writer.Write(FileLength);
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Used with the WriteNext command.
    /// </summary>
    internal class WriteNextParameters : ICommandParameters
    {
        public WriteNextParameters(byte[] fileData)
        {
            FileData = fileData;
        }

        public byte[] FileData { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            // The chunk bytes are written as they are, with no length prefix, so each message
            // carries exactly one chunk.
            writer.Write(FileData);
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Used with the CloseFile command.
    /// </summary>
    internal class CloseFileParameters : ICommandParameters
    {
        public CloseFileParameters(uint crc32)
        {
            Crc32 = crc32;
        }

        public uint Crc32 { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            // Written as a 4-byte unsigned value after the command id.
            writer.Write(Crc32);
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
