using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents a measurement session.
    /// </summary>
    public class MeasurementSession : IEnumerable<string>
    {
        /// <summary>
        /// Gets the measurement session identifier.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Gets the sensor key.
        /// </summary>
        public string SensorKey { get; private set; }

        /// <summary>
        /// Gets the sensor name.
        /// </summary>
        public string SensorName { get; private set; }

        /// <summary>
        /// Gets the date and time the session was started.
        /// </summary>
        public DateTime StartDate { get; private set; }

        /// <summary>
        /// Gets the date time the session was stopped.
        /// </summary>
        public DateTime StopDate { get; private set; }

        /// <summary>
        /// Gets the measurement identifiers for the measurements included in this 
        /// session.
        /// </summary>
        public ReadOnlyCollection<string> Measurements { get; private set; }

        internal MeasurementSession(string id, string sensorKey, string sensorName, DateTime startDate, DateTime stopDate, Collection<string> measurements)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            if (sensorKey == null)
            {
                throw new ArgumentNullException("sensorKey");
            }

            if (sensorName == null)
            {
                throw new ArgumentNullException("sensorName");
            }

            // An empty list is allowed, but null ids are not.
            if (measurements == null || measurements.Contains(null))
            {
                throw new ArgumentNullException("measurements");
            }

            this.Id = id;
            this.SensorKey = sensorKey;
            this.SensorName = sensorName;
            this.StartDate = startDate;
            this.StopDate = stopDate;
            // The collection wraps the caller's list rather than copying it.
            this.Measurements = new ReadOnlyCollection<string>(measurements);
        }

        public IEnumerator<string> GetEnumerator()
        {
            return this.Measurements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public override bool Equals(object obj)
        {
            var mSess = obj as MeasurementSession;
            if (mSess == null)
            {
                return false;
            }

            bool i = mSess.Id == this.Id;
            bool skey = mSess.SensorKey == this.SensorKey;
            bool sname = mSess.SensorName == this.SensorName;
            bool sd = mSess.StartDate.Equals(this.StartDate);
            bool sp = mSess.StopDate.Equals(this.StopDate);
            // Order matters: the same ids in another order are not equal.
            bool m = Enumerable.SequenceEqual<string>(mSess.Measurements, this.Measurements);

            return i && skey && sname && sd && sp && m;
        }

        public override int GetHashCode()
        {
            // The hash uses only Id, so it stays consistent with Equals.
            return this.Id.GetHashCode();
        }
    }
}
