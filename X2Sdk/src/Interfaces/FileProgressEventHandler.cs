namespace X2Sdk.Interfaces
{
    /// <summary>
    /// Reports the progress of a file transfer as progress out of max.
    /// </summary>
    public delegate void FileProgressEventHandler(string fileName, int progress, int max);
}
