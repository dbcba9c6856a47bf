using System;

namespace X2Sdk.Communication.General
{
    /// <summary>
    /// Frame parser exception.
    /// </summary>
    internal class FrameParserException : Exception
    {
        /// <summary>
        /// Creates a new FrameParserException.
        /// </summary>
        public FrameParserException()
        {
        }

        /// <summary>
        /// Creates a new FrameParserException with a message.
        /// </summary>
        /// <param name="message">The message describing the problem</param>
        public FrameParserException(string message) : base(message)
        {
        }

        /// <summary>
        /// Creates a new FrameParserException with a message and an inner exception.
        /// </summary>
        /// <param name="message">The message describing the problem</param>
        /// <param name="innerException">The inner Exception</param>
        public FrameParserException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
