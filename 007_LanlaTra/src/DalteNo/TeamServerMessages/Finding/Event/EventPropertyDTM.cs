/*
 * Key/value pair sent as "key" and "value". The constructor sets both to empty strings, so a
 * freshly built instance holds no nulls.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [DataContract]
    public class EventPropertyDTM
    {
        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }

        public EventPropertyDTM()
        {
            Key = "";
            Value = "";
        }
    }
}
