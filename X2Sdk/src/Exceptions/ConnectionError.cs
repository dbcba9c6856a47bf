namespace X2Sdk.Exceptions
{
    /// <summary>
    /// Why a connection failed.
    /// </summary>
    public enum ConnectionError
    {
        Unknown,
        AlreadyConnected,
        BaseunitDistantOrAdapterNotAttached,
        BaseunitConnectedOtherPcBth
    }
}
