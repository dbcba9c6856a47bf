using System;

namespace X2Sdk.Exceptions
{
    /// <summary>
    /// Base class from which all SDK exceptions derive.
    /// </summary>
    public class BaseException : Exception
    {
        /// <summary>
        /// Constructors are internal, so only the SDK can throw this type directly.
        /// </summary>
        internal BaseException(string message) : base(message)
        {
        }

        internal BaseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
