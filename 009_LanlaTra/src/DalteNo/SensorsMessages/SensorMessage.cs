/*
 * Protobuf envelope that pairs a message type with its payload.
 */
using System;
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract]
    public class SensorMessage
    {
        /// <summary>
        /// Gives protobuf-net a way to create the object during deserialization; the properties are
        /// then filled through their private setters.
        /// </summary>
        public SensorMessage() { }
        public SensorMessage(ProfilerMessageType type, SensorMessageDTO payload)
        {
            Type = type;
            Payload = payload;
        }

        [ProtoMember(1)]
        public ProfilerMessageType Type { get; private set; }

        [ProtoMember(2)]
        public SensorMessageDTO Payload { get; private set; }
    }
}
