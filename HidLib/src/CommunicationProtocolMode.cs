namespace HidLib
{
    /// <summary>
    /// How the leading byte of an output report is used.
    /// </summary>
    public enum CommunicationProtocolMode
    {
        /// <summary>
        /// The leading byte is report ID 0. The default value.
        /// </summary>
        Standard = 0,

        /// <summary>
        /// The leading byte is 0x3f and the next byte holds the data length.
        /// </summary>
        Pdm2
    }
}
