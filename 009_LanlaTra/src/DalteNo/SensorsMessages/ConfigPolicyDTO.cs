/*
 * Protobuf payload that bundles an application status, the sensor configuration, policy strings,
 * app-creation settings and a directory list. Unlike the message types beside it, it does not
 * derive from SensorMessageDTO.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using ProtoBuf;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.SensorsMessages
{
    [ProtoContract()]
    public class ConfigPolicyDTO
    {
        [ProtoMember(1)]
        public ApplicationStatus AppStatus { get; set; }

        [ProtoMember(2)]
        public SensorConfigDTO Config { get; set; }

        [ProtoMember(3)]
        public string Policy { get; set; }

        [ProtoMember(4)]
        public string InstrumentationPolicy { get; set; }

        [ProtoMember(5)]
        public AppCreationSettings AppCreationSettings { get; set; }

        [ProtoMember(6)]
        public List<string> Directories { get; set; }
    }
}
