/*
 * A numeric setting confined to Min..Max and snapped to a multiple of Step. The Value setter
 * rounds first and only then range-checks. The constructor sets the bounds and step before Value
 * because that setter reads them.
 */
using System;

namespace X2Sdk.Models
{
    public class RangeSetting : SettingBase<double>
    {
        public double Min
        {
            get;
            private set;
        }

        public double Step
        {
            get;
            private set;
        }

        public double Max
        {
            get;
            private set;
        }

        public string Unit
        {
            get;
            private set;
        }

        public override double Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                // Rounding comes before the range check, so a value just outside a bound is
                // accepted if it rounds onto that bound.
                var rounded = RoundToResolution(value, Step);
                if (rounded < Min || rounded > Max)
                    throw new ArgumentOutOfRangeException("value");

                base.Value = RoundToResolution(value, Step);
            }
        }

        internal RangeSetting(string key, string name, double value, double min, double step, double max, string unit)
            : base(key, name)
        {
            if (unit == null)
                throw new ArgumentNullException("unit");
            // Min and max are compared before rounding. Each is then snapped to a step multiple in
            // the same way as values.
            if (min > max)
                throw new ArgumentOutOfRangeException("min and max");

            Min = RoundToResolution(min, step);
            Step = step;
            Max = RoundToResolution(max, step);
            Unit = unit;
            Value = value;
        }

        public override bool Equals(object obj)
        {
            var other = obj as RangeSetting;
            if (other == null)
                return false;

            const double eps = 1e-6;

            bool keyEq = Key.Equals(other.Key);
            bool valEq = Math.Abs(Value - other.Value) < eps;
            bool minEq = Math.Abs(Min - other.Min) < eps;
            bool stepEq = Math.Abs(Step - other.Step) < eps;
            bool maxEq = Math.Abs(Max - other.Max) < eps;
            bool unitEq = Unit.Equals(other.Unit);

            return keyEq && valEq && minEq && stepEq && maxEq && unitEq;
        }

        public override int GetHashCode()
        {
            return Key.GetHashCode() ^ (int)Value;
        }

        private static double RoundToResolution(double value, double resolution)
        {
            // Math.Round rounds halves to even. With step 0.5, 2.37 gives 4.74, which rounds to 5
            // steps, so 2.5; while 2.25 gives 4.5, which rounds to 4 steps, so 2.0.
            var steps = (int)Math.Round(value / resolution);
            return steps * resolution;
        }
    }
}
