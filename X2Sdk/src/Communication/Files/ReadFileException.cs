/*
 * A read failure that carries a FileError category: ReadError for a length mismatch, CrcError for
 * a CRC mismatch, Unknown otherwise.
 */
using System;
using X2Sdk.Exceptions;

namespace X2Sdk.Communication.Files
{
    /// <summary>
    /// Exception for file read errors
    /// </summary>
    internal class ReadFileException : Exception
    {
        public FileError Error { get; private set; }

        public ReadFileException(string message, FileError error) : base(message)
        {
            Error = error;
        }
    }
}
