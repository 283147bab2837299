extern alias protobuf;

namespace DalteNo.Config
{
    using protobuf::ProtoBuf;

    /// <summary>
    /// protobuf-net matches fields by the ProtoMember numbers, so existing numbers must never be
    /// reused or renumbered once data has been written with them.
    /// </summary>
    [ProtoContract]
    public class TelrarioWebConfigValues
    {
        /// <summary>
        /// Setting key names that the values of this class are read from.
        /// </summary>
        public const string APP_NAME_KEY = "Telrario.AppName";
        public const string APP_VERSION_KEY = "Telrario.AppVersion";
        public const string APP_GROUP = "Telrario.AppGroup";
        public const string APP_TAGS = "Telrario.AppTags";
        public const string APP_LIB_TAGS = "Telrario.LibraryTags";
        public const string APP_FINDING_TAGS = "Telrario.FindingTags";
        public const string APP_METADATA = "Telrario.Metadata";


        /// <summary>
        /// Gets or sets Name of the application.
        /// </summary>
        [ProtoMember(1)]
        public string AppName { get; set; }

        /// <summary>
        /// Gets or sets Application Version.
        /// </summary>
        [ProtoMember(2)]
        public string AppVersion { get; set; }

        /// <summary>
        /// Gets or sets Application Group.
        /// </summary>
        [ProtoMember(3)]
        public string AppGroup { get; set; }

        /// <summary>
        /// Gets or sets Application Tags.
        /// </summary>
        [ProtoMember(4)]
        public string AppTags { get; set; }

        /// <summary>
        /// Gets or sets Application Library Tags.
        /// </summary>
        [ProtoMember(5)]
        public string LibraryTags { get; set; }

        /// <summary>
        /// Gets or sets Application Finding Tags.
        /// </summary>
        [ProtoMember(6)]
        public string FindingTags { get; set; }

        /// <summary>
        /// Gets or sets Application Metadata.
        /// </summary>
        [ProtoMember(7)]
        public string AppMetadata { get; set; }

        /// <summary>
        /// Builds a single-line summary for logging. A null property appears as an empty value
        /// after its label.
        /// </summary>
        public string Display()
        {
            // AppMetadata is written before LibraryTags here, unlike the property order, and its
            // label has no space after the colon.
            return "AppName: " + AppName +
                ", AppVersion: " + AppVersion +
                ", AppGroup: " + AppGroup +
                ", AppTags: " + AppTags +
                ", AppMetadata:" + AppMetadata +
                ", LibraryTags: " + LibraryTags +
                ", FindingTags: " + FindingTags;
        }
    }
}
