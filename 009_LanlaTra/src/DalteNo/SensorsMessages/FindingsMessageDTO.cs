/*
 * Protobuf sensor message carrying a list of findings for the application and server named by its
 * two path fields.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract()]
    public class FindingsMessageDTO : SensorMessageDTO
    {
        [ProtoMember(1)]
        public string AppPath { get; set; }

        [ProtoMember(2)]
        public string ServerPath { get; set; }

        [ProtoMember(3)]
        public List<FindingDTM> Findings { get; set; }
    }
}
