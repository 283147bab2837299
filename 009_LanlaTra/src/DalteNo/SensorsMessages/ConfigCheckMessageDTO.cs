/*
 * Protobuf sensor message that describes where an application is hosted, by server, virtual and
 * physical paths, site and app domain, along with the config version it holds.
 */
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract()]
    public class ConfigCheckMessageDTO : SensorMessageDTO
    {
        [ProtoMember(1)]
        public string ServerPath { get; set; }

        [ProtoMember(2)]
        public string VirtualPath { get; set; }

        [ProtoMember(3)]
        public string PhysicalPath { get; set; }

        [ProtoMember(4)]
        public string SiteName { get; set; }

        [ProtoMember(5)]
        public string AppDomainName { get; set; }

        [ProtoMember(6)]
        public int ConfigVersion { get; set; }
    }
}
