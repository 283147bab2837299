/*
 * Wraps a single key string as a data contract; the constructor sets it to empty rather than null.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [DataContract]
    public class EventExpressionTypeDTM
    {
        public EventExpressionTypeDTM()
        {
            Key = "";
        }

        [DataMember(Name = "key")]
        public string Key { get; set; }
    }
}
