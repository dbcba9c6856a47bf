/*
 * Carries a sampled signal: the sample array, its rate, a time origin, a unit and optional timing
 * details. Samples and unit must be non-null; a missing time info is allowed and reported by
 * HasTimeInfo. Equality compares samples element by element and compares the two floats within a
 * tolerance.
 */
using System;
using System.Linq;

namespace X2Sdk.Models
{
    public class Waveform
    {
        public float[] Samples
        {
            get;
            private set;
        }

        public float SampleRate
        {
            get;
            private set;
        }

        public float TimeOrigin
        {
            get;
            private set;
        }

        public string Unit
        {
            get;
            private set;
        }

        public WaveformTimeInfo TimeInfo
        {
            get;
            private set;
        }

        public bool HasTimeInfo
        {
            get { return TimeInfo != null; }
        }

        internal Waveform(float[] samples, float sampleRate, float timeOrigin, string unit, WaveformTimeInfo timeInfo = null)
        {
            if (samples == null)
                throw new ArgumentNullException("samples");
            if (unit == null)
                throw new ArgumentNullException("unit");

            // The array is stored by reference, so later changes a caller makes to it show through
            // Samples.
            Samples = samples;
            SampleRate = sampleRate;
            TimeOrigin = timeOrigin;
            Unit = unit;
            TimeInfo = timeInfo;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Waveform;
            if (other == null)
                return false;

            const float eps = 1E-9F;

            bool samplesEq = other.Samples.SequenceEqual(Samples);
            bool srEq = Math.Abs(other.SampleRate - SampleRate) < eps;
            bool toEq = Math.Abs(other.TimeOrigin - TimeOrigin) < eps;
            bool unitEq = other.Unit.Equals(Unit);
            // Two missing time infos are equal; if only one side has one, the result is false.
            bool timeInfoEq = other.TimeInfo == null ? TimeInfo == null : other.TimeInfo.Equals(TimeInfo);

            return samplesEq && srEq && toEq && unitEq && timeInfoEq;
        }

        public override int GetHashCode()
        {
            // The hash mixes the sample count with the rate truncated to int; for example, 1000
            // samples at 48000.5 give 1000 ^ 48000.
            return Samples.Length ^ (int)SampleRate;
        }
    }
}
