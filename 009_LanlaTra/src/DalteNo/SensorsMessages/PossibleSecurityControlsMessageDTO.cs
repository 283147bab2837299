/*
 * Protobuf sensor message listing possible security controls for an application, keyed by app and
 * server path.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract()]
    public class PossibleSecurityControlsMessageDTO : SensorMessageDTO
    {
        [ProtoMember(1)]
        public string AppPath { get; set; }

        [ProtoMember(2)]
        public string ServerPath { get; set; }

        /// <summary>
        /// This is a field, not a property; protobuf-net serializes it like the others.
        /// </summary>
        [ProtoMember(3)]
        public List<PossibleSecurityControlDTM> Controls;
    }
}
