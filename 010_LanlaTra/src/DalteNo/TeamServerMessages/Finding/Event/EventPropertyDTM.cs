/*
 * Holds one key/value string pair for EventDTM.Properties; the constructor sets both to empty
 * strings, so neither is null unless a caller assigns null.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [DataContract]
    public class EventPropertyDTM
    {
        public EventPropertyDTM()
        {
            this.Key = "";
            this.Value = "";
        }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }
    }
}
