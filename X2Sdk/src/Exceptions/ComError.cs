namespace X2Sdk.Exceptions
{
    /// <summary>
    /// Why a communication failed.
    /// </summary>
    public enum ComError
    {
        ScanTimeOut
    }
}
