/*
 * Builds the body for a file read request and parses the replies of a transfer: start of file with
 * its length, data chunks, and end of file with a CRC32. The Async types parse the same stages for
 * transfers the device starts itself, where the start message also carries the file name. Request
 * types only serialize and reply types only deserialize; the unused direction throws
 * NotImplementedException.
 */
using System;
using System.Text;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
    /// <summary>
    /// Used with the ReadFile command.
    /// </summary>
    internal class ReadFileParameters : ICommandParameters
    {
        public ReadFileParameters(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            // Not null terminated!
            var fileNameBytes = Encoding.UTF8.GetBytes(FileName);
            // The name fills the whole body, so its length is implied by the message length.
            writer.Write(fileNameBytes);
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    internal class StartOfFileParameters : ICommandParameters
    {
        public uint FileLength { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            throw new NotImplementedException();
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            // Reads exactly 4 bytes as an unsigned length; any further bytes are left unread.
            FileLength = reader.ReadUInt32();
        }

        #endregion
    }

    internal class FileDataParameters : ICommandParameters
    {
        public byte[] Data { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            throw new NotImplementedException();
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            // The chunk is everything from the current position to the end, so an empty remainder
            // gives a zero-length chunk.
            var dataLength = reader.Length - reader.Position;
            Data = reader.ReadBytes((int) dataLength);
        }

        #endregion
    }

    internal class EndOfFileParameters : ICommandParameters
    {
        public uint Crc32 { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            throw new NotImplementedException();
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            Crc32 = reader.ReadUInt32();
        }

        #endregion
    }

    internal class AsyncStartOfFileParameters : ICommandParameters
    {
        /// <summary>
        /// Byte count of the trailing length field, subtracted to find where the name ends.
        /// </summary>
        private const int SizeOfFileLengthParameter = 4;

        public string FileName { get; set; }
        public uint FileLength { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            throw new NotImplementedException();
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            // Example: 9 remaining bytes give a 5-byte name followed by the 4-byte length.
            var fileNameLength = reader.Length - reader.Position - SizeOfFileLengthParameter;
            // With 4 or fewer bytes left, nothing is read, so FileName stays null and FileLength
            // stays 0.
            if (fileNameLength <= 0)
                return;
            var fileNameBytes = reader.ReadBytes((int) fileNameLength);
            FileName = Encoding.UTF8.GetString(fileNameBytes);
            FileLength = reader.ReadUInt32();
        }

        #endregion
    }

    internal class AsyncFileDataParameters : ICommandParameters
    {
        public byte[] Data { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            throw new NotImplementedException();
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            var dataLength = reader.Length - reader.Position;
            Data = reader.ReadBytes((int) dataLength);
        }

        #endregion
    }

    internal class AsyncEndOfFileParameters : ICommandParameters
    {
        public uint Crc32 { get; set; }

        #region ICommandParameters Members

        public void Serialize(EndianBinaryWriter writer)
        {
            throw new NotImplementedException();
        }

        public void Deserialize(EndianBinaryReader reader)
        {
            // Reads the 4-byte CRC32 that closes an asynchronous transfer.
            Crc32 = reader.ReadUInt32();
        }

        #endregion
    }
}
