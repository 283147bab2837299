/*
 * Data contract carrying a single key, sent as "key". The constructor sets it to an empty string,
 * so a new instance does not start out null.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [DataContract]
    public class EventExpressionTypeDTM
    {
        [DataMember(Name = "key")]
        public string Key { get; set; }

        public EventExpressionTypeDTM()
        {
            Key = "";
        }
    }
}
