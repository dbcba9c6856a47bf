/*
 * Progress report passed to the file transfer callbacks.
 */
using System;
namespace X2Sdk.Communication
{
    class ProgressEventArgs
    {
        public int CurrentProgress { get; private set; }
        public int MaxProgress { get; private set; }
        public object UserState { get; private set; }

        public ProgressEventArgs(int currentProgress, int maxProgress, object userState)
        {
            // A value equal to the maximum is allowed, as with 100 of 100; only a larger one
            // throws. Negative values are not checked.
            if (currentProgress > maxProgress) 
                throw new ArgumentException("Argument currentProgress may not be larger than maxProgress.", 
                    "currentProgress");
            CurrentProgress = currentProgress;
            MaxProgress = maxProgress;
            // Given back unchanged so a caller can match reports to the operation that started
            // them.
            UserState = userState;
        }
    }
}
