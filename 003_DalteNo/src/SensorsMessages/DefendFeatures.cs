/*
 * Defines a two-flag protobuf-net message; a flag absent from the wire reads as false.
 */
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract]
    public class DefendFeatures
    {
        [ProtoMember(1)]
        public bool Enabled { get; set; }
        [ProtoMember(2)]
        public bool BotBlocker { get; set; }
    }
}
