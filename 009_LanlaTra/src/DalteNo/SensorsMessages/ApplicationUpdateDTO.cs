/*
 * Protobuf sensor message that pairs an application path and a server path with an application
 * update payload.
 */
using DalteNo.TeamServerMessages.AppUpdate;
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract()]
    public class ApplicationUpdateDTO : SensorMessageDTO
    {
        [ProtoMember(1)]
        public string AppPath { get; set; }

        [ProtoMember(2)]
        public string ServerPath { get; set; }

        [ProtoMember(3)]
        public ApplicationUpdateDTM AppUpdate { get; set; }
    }
}
