/*
 * Declares the serialized shape of bot-blocker details: a bot string and a user-agent string.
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
