/*
 * Defines a protobuf-net message of assessment settings. Each property travels under the field
 * number in its ProtoMember attribute, so sender and receiver match values by number, not by name.
 * The two nested members use DalteNo.Config types, which protobuf-net must also be able to
 * serialize.
 */
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract]
    public class AssessmentFeatures
    {
        /// <summary>
        /// Renumbering or reusing any of these field numbers breaks reading data written with the
        /// old ones.
        /// </summary>
        [ProtoMember(1)]
        public bool Enabled { get; set; }
        [ProtoMember(2)]
        public DalteNo.Config.StackTraceConfiguration StackTraceConfig { get; set; }
        [ProtoMember(3)]
        public bool CacheStackTraces { get; set; }
        [ProtoMember(4)]
        public bool SamplingEnabled { get; set; }
        /// <summary>
        /// Absent sampling fields read back as 0, which cannot be told apart from an explicit zero.
        /// </summary>
        [ProtoMember(5)]
        public int SamplingBaseline { get; set; }
        [ProtoMember(6)]
        public int SamplingFrequency { get; set; }
        [ProtoMember(7)]
        public int SamplingWindow { get; set; }
        [ProtoMember(8)]
        public bool ShouldCollectPerformanceData { get; set; }
        [ProtoMember(9)]
        public bool EnableInstrumentationOptimizations { get; set; }
        [ProtoMember(10)]
        public bool ShouldLogTagRanges { get; set; }
        [ProtoMember(11)]
        public string ResponseModuleWhitelist { get; set; }      
        [ProtoMember(12)]
        public bool HeaderAnalysis { get; set; }
        [ProtoMember(13)]
        public bool FullResponseAnalysis { get; set; }
        [ProtoMember(14)]
        public bool DetectPotentialSecurityControls { get; set; }
        [ProtoMember(15)]
        public bool DisableJitInlining { get; set; }
        [ProtoMember(16)]
        public DalteNo.Config.AssessEventDetail EventDetail { get; set; }
    }
}
