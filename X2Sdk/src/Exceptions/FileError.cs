namespace X2Sdk.Exceptions
{
    /// <summary>
    /// Why a file operation failed.
    /// </summary>
    public enum FileError
    {
        Unknown,
        ReadError,
        WriteError,
        EmptyFile,
        CrcError
    }
}
