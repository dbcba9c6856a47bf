using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents a measured value.
    /// </summary>
    public class MeasuredValue
    {
        /// <summary>
        /// Gets the numeric value, or null if there is no value.
        /// </summary>
        public decimal? Value { get; private set; }

        /// <summary>
        /// Gets the display digits, or null if there is no value. 
        /// The digits value may be null although the value isn't.
        /// </summary>
        public uint? Digits { get; private set; }

        /// <summary>
        /// Gets the unit name identifier.
        /// </summary>
        public string Unit { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance has a numeric value.
        /// </summary>
        /// <value><c>true</c> if this instance has value; otherwise, <c>false</c>.</value>
        public bool HasValue 
        {
            get
            {
                return this.Value.HasValue;
            }
        }

        /// <summary>
        /// This overload leaves Value and Digits null, which is the "no value" state.
        /// </summary>
        internal MeasuredValue(string unit)
        {
            if (unit == null)
            {
                throw new ArgumentNullException("unit");
            }

            this.Unit = unit;
        }

        /// <summary>
        /// When built this way, Value and Digits are never null.
        /// </summary>
        internal MeasuredValue(decimal value, uint digits, string unit) : this(unit)
        {
            this.Value = value;
            this.Digits = digits;
        }

        public override bool Equals(object obj)
        {
            var val = obj as MeasuredValue;
            if (val == null)
            {
                return false;
            }

            // Two values count as equal when both are null or both hold the same number. The same
            // rule applies to Digits.
            bool v = val.Value != null ? val.Value.Equals(this.Value) : this.Value == null;
            bool d = val.Digits != null ? val.Digits.Equals(this.Digits) : this.Digits == null;
            bool u = val.Unit == this.Unit;

            return v && d && u;
        }

        public override int GetHashCode()
        {
            // Hashing only Value keeps equal instances together, and a null Value hashes to 0.
            return this.Value.GetHashCode();
        }

        public override string ToString()
        {
            // Shows "---" in place of a missing value. Example: "--- V", or "12.5 V".
            return string.Format("{0} {1}", this.HasValue ? this.Value.ToString() : "---", this.Unit);
        }
    }
}
