/*
 * Protobuf contract for updated sensor settings: string key/value pairs, plus protect and
 * app-creation sections taken from DalteNo.TeamServerMessages.
 */
using DalteNo.TeamServerMessages;
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract]
    public class SensorUpdatedSettings
    {
        [ProtoMember(1)]
        public SerializableDictionary<string, string> Values { get; set; }

        [ProtoMember(2)]
        public ProtectSettings Protect { get; set; }

        [ProtoMember(3)]
        public AppCreationSettings AppCreationSettings { get; set; }
    }
}
