/*
 * Carries a bot name and a user-agent string under the "bot" and "userAgent" keys of a
 * data-contract details payload.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public class BotBlockerDetailsDTM
    {
        [DataMember(Name = "bot")]
        public string Bot { get; set; }

        [DataMember(Name = "userAgent")]
        public string UserAgent { get; set; }
    }
}
