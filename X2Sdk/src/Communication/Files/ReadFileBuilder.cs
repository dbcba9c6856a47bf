/*
 * Accumulates the chunks of one file transfer in memory while computing a running CRC32, then
 * checks the length and checksum at the end. Calls must follow the order StartOfFile, any number
 * of FileData, EndOfFile. A failed chunk or a finished file clears the started flag, so any
 * further data or end call throws until the next start.
 */
using System;
using System.IO;
using X2Sdk.Communication.Utils;
using X2Sdk.Exceptions;
using NLog;

namespace X2Sdk.Communication.Files
{
    /// <summary>
    /// This class builds a file byte by byte, when file received from device is complete it will be provided to subscribers.
    /// </summary>
    internal class ReadFileBuilder
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly MemoryStream fileMemoryStream;
        private readonly BinaryWriter fileBinaryWriter;

        private bool hasStarted;
        private uint fileLength;
        private CrcCalculator.Crc32Calculator crc32Calculator;

        private Guid id;

        public int BytesReceived
        {
            // Position equals the bytes written, because writes only append after SetLength(0).
            get { return (int) fileMemoryStream.Position; }
        }

        public int FileLength
        {
            get { return (int) fileLength; }
        }

        public ReadFileBuilder()
        {
            id = Guid.NewGuid();

            fileMemoryStream = new MemoryStream();
            fileBinaryWriter = new BinaryWriter(fileMemoryStream);
            
            hasStarted = false;
        }

        public void OnStartOfFile(uint lengthOfFile)
        {
            // This lets the same builder be reused: it discards earlier data and restarts the CRC.
            fileMemoryStream.SetLength(0);
            fileLength = lengthOfFile;
            hasStarted = true;
            crc32Calculator = new CrcCalculator.Crc32Calculator();
        }

        public void OnFileData(byte[] fileData)
        {
            try
            {
                if(!hasStarted) throw new ReadFileException("FileData received while no transfer is ongoing.", FileError.Unknown);
                fileBinaryWriter.Write(fileData);
                crc32Calculator.UpdateCrc(fileData);
            }
            catch (Exception)
            {
                // Any failure aborts the transfer, so a later EndOfFile is rejected instead of
                // returning a partial file.
                hasStarted = false;
                throw;
            }
        }

        public byte[] OnEndOfFile(uint receivedCrc32)
        {
            if (!hasStarted) throw new ReadFileException("No StartOfFile before EndOfFile.", FileError.Unknown);
            hasStarted = false;
            // For example, a start announcing 100 bytes followed by 96 received bytes fails here
            // as a ReadError, before the CRC is checked.
            if (fileLength != fileMemoryStream.Position)
                throw new ReadFileException(string.Format("FileLength ({0}) does not match bytes received ({1}).", fileLength, fileMemoryStream.Position), FileError.ReadError);
            var receivedFile = fileMemoryStream.ToArray();

            var calculatedCrc32 = crc32Calculator.GetCrc();
            // A received CRC of zero skips the comparison.
            if (receivedCrc32 != calculatedCrc32 && receivedCrc32 != 0)
                throw new ReadFileException(string.Format("CRC mismatch (received CRC: {0:X}, calculated CRC: {1:X}).", receivedCrc32, calculatedCrc32), FileError.CrcError);
            
            return receivedFile;
        }
    }
}
