/*
 * Protobuf pair of an event source type and its name, listed by ObservedRouteDTO.
 */
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract]
    public class EventSourceDTO
    {
        [ProtoMember(1)]
        public EventSourceType SourceType { get; set; }

        [ProtoMember(2)]
        public string SourceName { get; set; }
    }
}
