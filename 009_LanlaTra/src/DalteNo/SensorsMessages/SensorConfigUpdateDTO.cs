/*
 * Protobuf contract carrying a config version, an update flag and the new sensor settings; the
 * member numbers fix the wire layout.
 */
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract]
    public class SensorConfigUpdateDTO
    {
        [ProtoMember(1)]
        public int ConfigVersion { get; set; }

        [ProtoMember(2)]
        public bool ShouldUpdate { get; set; }

        [ProtoMember(3)]
        public SensorUpdatedSettings UpdatedSettings { get; set; }
    }
}
