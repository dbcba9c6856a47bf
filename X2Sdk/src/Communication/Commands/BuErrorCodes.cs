namespace X2Sdk.Communication.Commands
{
    /// <summary>
    /// Error codes in the base unit's replies, used to name a failed reply.
    /// </summary>
    internal enum BuErrorCodes : byte
    {
        NoError = 0,
        Busy = 3,
        FileNotFound = 5
    }
}
