/*
 * Holds four timing values for a waveform: start and stop offsets, a resolution and a digit count,
 * stored without validation. Equality compares the three floats within 1e-9 and the digit count
 * exactly.
 */
using System;

namespace X2Sdk.Models
{
    public class WaveformTimeInfo
    {
        public float StartOffset
        {
            get;
            private set;
        }

        public float StopOffset
        {
            get;
            private set;
        }

        public float Resolution
        {
            get;
            private set;
        }

        public uint Digits
        {
            get;
            private set;
        }

        internal WaveformTimeInfo(float startOffset, float stopOffset, float resolution, uint digits)
        {
            // Any values are accepted, including a stop offset below the start offset.
            StartOffset = startOffset;
            StopOffset = stopOffset;
            Resolution = resolution;
            Digits = digits;
        }

        public override bool Equals(object obj)
        {
            var other = obj as WaveformTimeInfo;
            if (other == null)
                return false;

            const float eps = 1E-9F;

            bool startEq = Math.Abs(other.StartOffset - StartOffset) < eps;
            bool stopEq = Math.Abs(other.StopOffset - StopOffset) < eps;
            bool resEq = Math.Abs(other.Resolution - Resolution) < eps;
            bool digEq = other.Digits == Digits;

            return startEq && stopEq && resEq && digEq;
        }

        public override int GetHashCode()
        {
            // Only the two offsets feed the hash, so infos that differ just in resolution or
            // digits share a hash.
            return StartOffset.GetHashCode() ^ StopOffset.GetHashCode();
        }
    }
}
