/*
 * An outgoing command; CommandQueue sets Response when a message with the same key arrives, and
 * drops the command once TimeStamp plus TimeoutMs has passed.
 */
using System;
using X2Sdk.Communication.Hid;

namespace X2Sdk.Communication.General
{
    internal class CommandMessage : Message
    {
        public long TimeoutMs { get; private set; }

        public DateTime TimeStamp { get; private set; }

        public Message Response { get; set; }

        public CommandMessage(object key, byte[] data, long timeoutMs) : base(key, data)
        {
            Response = null;
            TimeoutMs = timeoutMs;
            TimeStamp = DateTime.Now;
        }
    }
}
