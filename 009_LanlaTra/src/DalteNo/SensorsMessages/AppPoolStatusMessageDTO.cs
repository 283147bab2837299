/*
 * Protobuf sensor message carrying an application pool's name and its integer status.
 */
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract()]
    public class AppPoolStatusMessageDTO : SensorMessageDTO
    {
        [ProtoMember(1)]
        public int Status { get; set; }

        [ProtoMember(2)]
        public string AppPoolName { get; set; }
    }
}
