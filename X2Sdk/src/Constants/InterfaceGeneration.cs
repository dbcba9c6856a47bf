namespace X2Sdk.Constants
{
    /// <summary>
    /// Definition of the current interface generation. The suffix is only used internaly and starts at 1
    /// while the generation is only after a change of the interface is been made and starts at 2.
    /// </summary>
    /// <remarks>
    /// Should be 3 for RevA
    /// Should be 4 for RevB
    /// </remarks>
    public class InterfaceGeneration
    {
        /// <summary>
        /// Defines the current interface generation regarding features.
        /// </summary>
        public const int CurrentGeneration = 4;

        /// <summary>
        /// Defines the oldest version of the interface generation that this implementation is
        /// backwards compatible with.
        /// </summary>
        public const int OldestCompatibleGeneration = 3;
    }
}
