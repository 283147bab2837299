/*
 * Pairs a start time, defaulting to the current UTC time, with an elapsed count in milliseconds
 * for a protect rule sample; the constructor taking only a start time sets elapsed to zero.
 */
using System;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class ProtectRuleSampleTimestamp
    {
        /// <summary>
        /// Initialized when the object is created, so the parameterless constructor leaves Start at
        /// the current UTC time until the setter replaces it.
        /// </summary>
        private DateTime m_Start = DateTime.UtcNow;

        /// <summary>
        /// Serialize constructor
        /// </summary>
        public ProtectRuleSampleTimestamp()
        {
        }

        public ProtectRuleSampleTimestamp(DateTime startTime)
        {
            Start = startTime;
            ElapsedMilliseconds = 0;
        }

        public ProtectRuleSampleTimestamp(DateTime startTime, long elapsedMs)
        {
            Start = startTime;
            ElapsedMilliseconds = elapsedMs;
        }

        [DataMember(Name = "start")]
        public DateTime Start
        {
            get
            {
                return m_Start;
            }
            set
            {
                m_Start = value;
            }
        }

        [DataMember(Name = "elapsed")]
        public long ElapsedMilliseconds { get; set; }
    }
}
