namespace X2Sdk.Interfaces
{
    /// <summary>
    /// Handles a file pushed by the base unit.
    /// </summary>
    public delegate void FileReceivedEventHandler(string fileName, byte[] data);
}
