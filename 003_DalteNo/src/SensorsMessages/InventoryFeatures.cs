/*
 * Defines a protobuf-net message of five monitoring flags, each keyed by its ProtoMember number.
 */
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract]
    public class InventoryFeatures
    {
        /// <summary>
        /// Field numbers 1 to 5 must stay fixed for existing data to deserialize correctly.
        /// </summary>
        [ProtoMember(1)]
        public bool ReportActivity { get; set; }
        [ProtoMember(2)]
        public bool AnalyzeLibraries { get; set; }
        [ProtoMember(3)]
        public bool MonitorDatabase { get; set; }
        [ProtoMember(4)]
        public bool MonitorLdap { get; set; }
        [ProtoMember(5)]
        public bool MonitorWebCalls { get; set; }
    }
}
