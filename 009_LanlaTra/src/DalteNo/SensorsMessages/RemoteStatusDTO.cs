/*
 * Protobuf sensor message reporting the total request count for the application at the given app
 * and server paths.
 */
using DalteNo.TeamServerMessages;
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract()]
    public class RemoteStatusDTO : SensorMessageDTO
    {
        [ProtoMember(1)]
        public string AppPath { get; set; }

        [ProtoMember(2)]
        public string ServerPath { get; set; }

        [ProtoMember(3)]
        public int TotalRequests { get; set; }
    }
}
