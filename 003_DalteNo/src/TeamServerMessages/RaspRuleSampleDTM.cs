using DalteNo.TeamServerMessages.ApplicationActivity;
namespace DalteNo.TeamServerMessages
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Newtonsoft.Json.Linq;

    /// <summary>
    /// DTM for a protection firing Rule Sample
    /// </summary>
    [DataContract]
    public class RaspRuleSampleDTM
    {
        /// <summary>
        /// The time/date of the protection rule, and the time taken in milliseconds
        /// to execute the protection rule.
        /// </summary>
        [DataMember(Name = "timestamp")]
        public RaspRuleSampleTimestamp Timestamp { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the exploit was blocked or if it just raised an alert.
        /// </summary>
        [DataMember(Name = "blocked")]
        public bool Blocked { get; set; }

        /// <summary>
        /// The wire names on these members are what the server reads, so renaming a property is
        /// harmless but changing a Name is not.
        /// </summary>
        [DataMember(Name = "request")]
        public HttpRequestDTM Request { get; set; }

        [DataMember(Name = "stack")]
        public List<ProtectionRuleSampleStackTraceElement> Stack { get; set; }

        /// <summary>
        /// Details is JRaw, so its text is written into the JSON as is, without re-serialization;
        /// it must already be valid JSON.
        /// </summary>
        [DataMember(Name = "details")]
        public JRaw Details { get; set; }

        [DataMember(Name = "input")]
        public UserInputDTM Input { get; set; }
    }
}
