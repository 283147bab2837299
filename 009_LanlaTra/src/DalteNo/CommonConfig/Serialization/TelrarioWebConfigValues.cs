using ProtoBuf;

namespace DalteNo.CommonConfig.Serialization
{
    /// <summary>
    /// Defines a transport class for web config values.  New values can be added here.
    /// </summary>
    [ProtoContract]
    public class TelrarioWebConfigValues
    {
        //Keys for user values provided in the app config
        public const string APP_NAME_KEY = "Telrario.AppName";
        /// <summary>
        /// The "Telrario." keys are the names users put in the app config; the lowercase
        /// "telrario." keys below hold the same values once the server provides them.
        /// </summary>
        public const string APP_VERSION_KEY = "Telrario.AppVersion";
        public const string APP_GROUP = "Telrario.AppGroup";
        public const string APP_TAGS = "Telrario.AppTags";
        public const string APP_LIB_TAGS = "Telrario.LibraryTags";
        public const string APP_FINDING_TAGS = "Telrario.FindingTags";
        public const string APP_METADATA = "Telrario.Metadata";
        public const string APP_SESSION_ID = "Telrario.SessionId";
        public const string APP_SESSION_METADATA = "Telrario.SessionMetadata";

        //Keys for values that end up being provided by the server
        public const string CC_APP_NAME = "telrario.application.name";
        public const string CC_APP_VERSION = "telrario.application.version";
        public const string CC_APP_GROUP = "telrario.application.group";
        public const string CC_APP_CODE = "telrario.application.code";
        public const string CC_APP_TAGS = "telrario.application.tags";
        public const string CC_APP_LIB_TAGS = "telrario.inventory.tags";
        public const string CC_APP_FINDING_TAGS = "telrario.assess.tags";
        public const string CC_APP_METADATA = "telrario.application.metadata";
        public const string CC_APP_SESSION_ID = "telrario.application.session_id";
        public const string CC_APP_SESSION_METADATA = "telrario.application.session_metadata";

        /// <summary>
        /// Protobuf field numbers identify each value on the wire; renumbering or reusing one
        /// breaks reading data written earlier, so new values need fresh numbers.
        /// </summary>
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

        //Keys for session values that end up being provided by the server
        [ProtoMember(9)]
        public string SessionId { get; set; }
        [ProtoMember(10)]
        public string SessionMetadata { get; set; }

        public override string ToString()
        {
            // Prints every field, including metadata and session values, wherever this object is
            // logged.
            return $"AppName: {AppName}, AppVersion: {AppVersion}, AppGroup: {AppGroup}, AppTags: {AppTags}, AppCode: {AppCode}, LibraryTags: {LibraryTags}, FindingTags: {FindingTags}, AppMetadata: {AppMetadata}, SessionId: {SessionId}, SessionMetadata: {SessionMetadata}";
        }

    }
}
