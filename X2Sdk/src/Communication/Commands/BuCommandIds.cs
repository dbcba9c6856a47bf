namespace X2Sdk.Communication.Commands
{
    /// <summary>
    /// IDs of the base unit's commands and events: the first two bytes of a message.
    /// </summary>
    internal enum BuCommandIds : ushort
    {
        OpenWrite = 518,
        WriteNext = 519,
        CloseFile = 520,
        HostReady = 521,

        // Events sent by the base unit.
        StartOfFile = 769,
        FileData = 770,
        EndOfFile = 771,
        DeviceReady = 772,
        AsyncStartOfFile = 773,
        AsyncFileData = 774,
        AsyncEndOfFile = 775,
        LinkedOther = 776
    }
}
