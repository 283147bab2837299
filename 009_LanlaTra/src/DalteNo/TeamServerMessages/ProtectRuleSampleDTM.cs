/*
 * Describes one event a protect rule recorded: whether it was blocked, the user input and request
 * involved, a stack trace, a timestamp, and rule-specific details kept as raw JSON.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using Newtonsoft.Json.Linq;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// An event recorded by a protect rule
    /// </summary>
    [DataContract]
    public class ProtectRuleSampleDTM
    {
        [DataMember(Name = "blocked")]
        public bool Blocked { get; set; }

        /// <summary>
        /// JRaw holds already-formatted JSON text, which Json.NET writes out as-is rather than as a
        /// quoted string.
        /// </summary>
        [DataMember(Name = "details")]
        public Newtonsoft.Json.Linq.JRaw Details { get; set; }

        [DataMember(Name = "input")]
        public UserInputDTM Input { get; set; }

        [DataMember(Name = "request")]
        public HttpRequestDTM Request { get; set; }

        [DataMember(Name = "stack")]
        public List<ProtectionRuleSampleStackTraceElement> Stack { get; set; }

        [DataMember(Name = "timestamp")]
        public ProtectRuleSampleTimestamp Timestamp { get; set; }
    }
}
