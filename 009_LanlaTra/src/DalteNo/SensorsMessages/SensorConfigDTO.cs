/*
 * Sensor configuration holding string key/value settings plus protect and searcher settings.
 * Protobuf serializes the last two, but XML serialization skips them.
 */
using ProtoBuf;
using LanlaTra.Model;
using DalteNo.CommonConfig.Serialization;

namespace DalteNo.SensorsMessages
{
    [ProtoContract()]
    public class SensorConfigDTO
    {
        [ProtoMember(1)]
        public SerializableDictionary<string, string> Values { get; set; }

        [ProtoMember(2)]
        [System.Xml.Serialization.XmlIgnore]
        public ProtectSettings Protect { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        [ProtoMember(3)]
        public TeamServerMessages.Protect.ProtectSearcherSettings SearcherSettings { get; set; }
    }
}
