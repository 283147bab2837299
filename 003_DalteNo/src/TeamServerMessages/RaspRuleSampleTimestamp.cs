namespace DalteNo.TeamServerMessages
{
    using System.Runtime.Serialization;


    /// <summary>
    /// RASP Rule Sample's Time Stamp
    /// </summary>
    [DataContract]
    public class RaspRuleSampleTimestamp
    {
        /// <summary>
        /// Gets or sets the start date and time of the rule evaluation, in UTC.
        /// </summary>
        [DataMember(Name = "start")]
        public System.DateTime Start { get; set; } = System.DateTime.UtcNow;

        /// <summary>
        /// Gets or sets the time taken, in milliseconds, for the rule evaluation.
        /// </summary>
        [DataMember(Name = "elapsed")]
        public long ElapsedMilliseconds { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RaspRuleSampleTimestamp" /> class.
        /// </summary>
        public RaspRuleSampleTimestamp()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RaspRuleSampleTimestamp" /> class.
        /// </summary>
        /// <param name="startTime">Start time of the rule.</param>
        public RaspRuleSampleTimestamp(System.DateTime startTime)
        {
            // This overwrites the UtcNow initializer, so Start keeps whatever DateTimeKind the
            // caller passed in.
            this.Start = startTime;
            // Set explicitly for clarity; a long would already default to 0, which the
            // parameterless constructor also leaves in place.
            this.ElapsedMilliseconds = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RaspRuleSampleTimestamp" /> class.
        /// </summary>
        /// <param name="startTime">Start time of the rule.</param>
        /// <param name="elapsedMs">Time taken for the rule evaluation, in milliseconds.</param>
        public RaspRuleSampleTimestamp(System.DateTime startTime, long elapsedMs)
        {
            // Neither argument is checked, so a negative elapsedMs is stored exactly as given.
            this.Start = startTime;
            this.ElapsedMilliseconds = elapsedMs;
        }
    }
}
