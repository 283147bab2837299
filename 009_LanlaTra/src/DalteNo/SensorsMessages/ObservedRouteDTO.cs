/*
 * Protobuf sensor message describing one observed route: the server and application it ran in, the
 * session, and the request's signature, verb, URL and event sources.
 */
using System.Collections.Generic;
using ProtoBuf;
using LanlaTra.Model;

namespace DalteNo.SensorsMessages
{
    [ProtoContract]
    public class ObservedRouteDTO : SensorMessageDTO
    {
        [ProtoMember(1)]
        public string ServerHostName { get; set; }

        [ProtoMember(2)]
        public string ServerPath { get; set; }

        [ProtoMember(3)]
        public string ServerType { get; set; }

        [ProtoMember(4)]
        public string AppLanguage { get; set; }

        [ProtoMember(5)]
        public string AppName { get; set; }

        [ProtoMember(6)]
        public string AppPath { get; set; }

        [ProtoMember(7)]
        public string SessionId { get; set; }

        [ProtoMember(8)]
        public string Signature { get; set; }

        [ProtoMember(9)]
        public string Verb { get; set; }

        [ProtoMember(10)]
        public string Url { get; set; }

        [ProtoMember(11)]
        public List<EventSourceDTO> Sources { get; set; }

        /// <summary>
        /// Tag 12 comes after the list at tag 11. Protobuf identifies fields on the wire by these
        /// numbers, so existing tags must stay unchanged when members are added.
        /// </summary>
        [ProtoMember(12)]
        public string AppPhysicalPath { get; set; }
    }
}
