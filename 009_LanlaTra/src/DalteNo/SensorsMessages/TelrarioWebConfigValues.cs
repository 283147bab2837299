/*
 * Protobuf holder of application and session metadata strings, tagged 1 to 10, with a one-line
 * readable ToString.
 */
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract]
    public class TelrarioWebConfigValues
    {
        [ProtoMember(1)]
        public string AppName { get; set; }

        [ProtoMember(2)]
        public string AppVersion { get; set; }

        [ProtoMember(3)]
        public string AppGroup { get; set; }

        [ProtoMember(4)]
        public string AppTags { get; set; }

        [ProtoMember(5)]
        public string AppCode { get; set; }

        [ProtoMember(6)]
        public string LibraryTags { get; set; }

        [ProtoMember(7)]
        public string FindingTags { get; set; }

        [ProtoMember(8)]
        public string AppMetadata { get; set; }

        [ProtoMember(9)]
        public string SessionId { get; set; }

        [ProtoMember(10)]
        public string SessionMetadata { get; set; }

        /// <summary>
        /// Joins every field as "Name: value", comma-separated, in tag order. A null field shows as
        /// nothing after its colon; for example, a null AppName and an AppVersion of 2 give
        /// "AppName: , AppVersion: 2, ...".
        /// </summary>
        public override string ToString()
        {
            return "AppName: " + AppName + ", AppVersion: " + AppVersion + ", AppGroup: " + AppGroup + ", AppTags: " + AppTags + ", AppCode: " + AppCode + ", LibraryTags: " + LibraryTags + ", FindingTags: " + FindingTags + ", AppMetadata: " + AppMetadata + ", SessionId: " + SessionId + ", SessionMetadata: " + SessionMetadata;
        }
    }
}
