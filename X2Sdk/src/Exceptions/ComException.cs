using System;

namespace X2Sdk.Exceptions
{
    /// <summary>
    /// Thrown when a communication error occurs.
    /// </summary>
    public class ComException : BaseException
    {
        /// <summary>
        /// Gets the communication error.
        /// </summary>
        /// <value>The communication error.</value>
        public ComError Error { get; private set; }

        /// <summary>
        /// Error tells callers which failure occurred without parsing the message.
        /// </summary>
        internal ComException(string message, ComError error) : base(message)
        {
            this.Error = error;
        }

        internal ComException(string message, ComError error, Exception innerException) : base(message, innerException)
        {
            this.Error = error;
        }
    }
}
