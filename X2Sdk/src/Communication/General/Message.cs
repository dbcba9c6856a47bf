namespace X2Sdk.Communication.General
{
    /// <summary>
    /// A message over the system.
    /// </summary>
    internal class Message
    {
        /// <summary>
        /// The key id of the message.
        /// </summary>
        public object Key { get; private set; }

        /// <summary>
        /// The data of the message.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Creates a new message with the given key and data.
        /// </summary>
        /// <param name="key">The key of the message.</param>
        /// <param name="data">The data of the message.</param>
        public Message(object key, byte[] data)
        {
            Key = key;
            Data = data;
        }

        /// <summary>
        /// Checks if the given message matches this one.
        /// </summary>
        /// <param name="msg">The message that should be checked against the current instance.</param>
        /// <returns>True if both messages have the same key.</returns>
        public bool Matches(Message msg)
        {
            // Uses Equals on the boxed keys, so keys of different types never match even with the
            // same value.
            return Key.Equals(msg.Key);
        }
    }
}
