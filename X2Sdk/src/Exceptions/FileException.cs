using System;

namespace X2Sdk.Exceptions
{
    /// <summary>
    /// Thrown when an error occurs in a file manager command.
    /// </summary>
    public class FileException : BaseException
    {
        /// <summary>
        /// Gets the file errors.
        /// </summary>
        /// <value>The file errors.</value>
        public FileError Error { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="error">The error.</param>
        public FileException(string message, FileError error) : base(message)
        {
            this.Error = error;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="error">The error.</param>
        /// <param name="innerException">Inner exception.</param>
        public FileException(string message, FileError error, Exception innerException) : base(message, innerException)
        {
            this.Error = error;
        }
    }
}
