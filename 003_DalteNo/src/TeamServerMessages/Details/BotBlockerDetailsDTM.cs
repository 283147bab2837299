/*
 * Data contract pairing a "bot" string with a "userAgent" string; the empty constructor leaves
 * both null.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract()]
    public class BotBlockerDetailsDTM
    {
        public BotBlockerDetailsDTM() {  }

        [DataMember(Name = "bot")]
        public string Bot { get; set; }

        [DataMember(Name = "userAgent")]
        public string UserAgent { get; set; }
    }
}
