/*
 * Carries the received message that could not be handled, for inspection by whoever catches it.
 */
using System;

namespace X2Sdk.Communication.General
{
    internal class BadMessageException : Exception
    {
        public Message BadMessage { get; private set; }

        public BadMessageException(string message, Message badMessage) : base(message)
        {
            BadMessage = badMessage;
        }
    }
}
