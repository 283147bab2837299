/*
 * Wraps a single string key naming an event signature's expression type; the constructor starts
 * the key as an empty string rather than null.
 */
using ProtoBuf;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract]
    public class EventExpressionTypeDTM
    {

        [ProtoMember(1)]
        [DataMember(Name = "key")]
        public string Key { get; set; }

        public EventExpressionTypeDTM()
        {
            this.Key = "";
        }
    }
}
