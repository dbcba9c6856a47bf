using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Contains information about when a session was established and stopped, 
    /// and how many sessions have been established and stopped on a base unit.
    /// </summary>
    public class BaseUnitContext
    {
        /// <summary>
        /// Gets the base unit session identifier.
        /// The unique serial number. All characters are used.
        /// </summary>
        public string SessionId { get; private set; }

        /// <summary>
        /// Gets the session index. This number starts from 1 and is increased by one for
        /// each new session. Note that there are rolling and all 32 bits are used when 
        /// calculating the session index.
        /// </summary>
        public uint SessionIndex { get; private set; }

        /// <summary>
        /// Gets the date and time the base unit session was started.
        /// </summary>
        public DateTime SessionStartDate { get; private set; }

        /// <summary>
        /// sessionId must not be null, because GetHashCode calls a method on it.
        /// </summary>
        internal BaseUnitContext(string sessionId, uint sessionIndex, DateTime sessionStartDate)
        {
            if (sessionId == null)
            {
                throw new ArgumentNullException("sessionId");
            }

            this.SessionId = sessionId;
            this.SessionIndex = sessionIndex;
            this.SessionStartDate = sessionStartDate;
        }

        public override bool Equals(object obj)
        {
            var baseUnitContext = obj as BaseUnitContext;
            if (baseUnitContext == null)
            {
                return false;
            }

            bool i = baseUnitContext.SessionId == this.SessionId;
            bool x = baseUnitContext.SessionIndex == this.SessionIndex;
            bool d = baseUnitContext.SessionStartDate.Equals(this.SessionStartDate);

            return i && x && d;
        }

        public override int GetHashCode()
        {
            // The hash uses only the session id, so contexts that differ only in index or start
            // time share a hash.
            return this.SessionId.GetHashCode();
        }
    }
}
