using System;
using X2Sdk.Interfaces;

namespace X2Sdk.Exceptions
{
    /// <summary>
    /// Thrown to indicate that a connection could not be established.
    /// </summary>
    public class ConnectionException : BaseException
    {
        /// <summary>
        /// Gets the connection errors. 
        /// </summary>
        /// <value>The connection errors.</value>
        public ConnectionError Error { get; private set; }

        /// <summary>
        /// Gets the connection attempted.
        /// </summary>
        /// <value>The connection attempted.</value>
        public ISdkConnection Connection { get; private set; }

        /// <summary>
        /// Keeps the connection that failed, so a handler can tell which connection raised the
        /// error when several are open.
        /// </summary>
        internal ConnectionException(ISdkConnection connection, string message, ConnectionError error) : base(message)
        {
            this.Error = error;
            this.Connection = connection;
        }

        internal ConnectionException(ISdkConnection connection, string message, ConnectionError error, Exception innerException) : base(message, innerException)
        {
            this.Error = error;
            this.Connection = connection;
        }
    }
}
