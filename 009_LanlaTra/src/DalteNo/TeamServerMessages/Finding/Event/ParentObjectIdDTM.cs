/*
 * Wraps one long id so that parent object ids travel as a list of messages; the id defaults to 0.
 */
using ProtoBuf;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract]
    public class ParentObjectIdDTM
    {
        [ProtoMember(1)]
        [DataMember(Name = "id")]
        public long Id { get; set; }

        public ParentObjectIdDTM()
        {
        }
    }
}
