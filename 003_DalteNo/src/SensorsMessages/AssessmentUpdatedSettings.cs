/*
 * Carries the four sampling settings as a protobuf message, with wire field numbers 1 to 4.
 */
namespace DalteNo.SensorsMessages
{
    [ProtoBuf.ProtoContract]
    public class AssessmentUpdatedSettings
    {
        /// <summary>
        /// Each field number identifies its value on the wire, so renumbering breaks decoding.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public bool SamplingEnabled { get; set; }

        [ProtoBuf.ProtoMember(2)]
        public int SamplingBaseline { get; set; }

        [ProtoBuf.ProtoMember(3)]
        public int SamplingFrequency { get; set; }

        [ProtoBuf.ProtoMember(4)]
        public int SamplingWindow { get; set; }
    }
}
