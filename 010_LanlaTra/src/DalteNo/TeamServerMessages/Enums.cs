using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// The EnumMember values are the wire strings, and renaming a member leaves the serialized name
    /// unchanged.
    /// </summary>
    [DataContract]
    public enum ConditionInputType
    {
        [EnumMember(Value = "USERAGENT")] USERAGENT,
        [EnumMember(Value = "REFERER")] REFERER,
        [EnumMember(Value = "URL")] URL,
        [EnumMember(Value = "PARAMETER")] PARAMETER,
        [EnumMember(Value = "HEADER")] HEADER,
        [EnumMember(Value = "CODE")] CODE,
        [EnumMember(Value = "REQUEST_URI")] REQUEST_URI
    }

    [DataContract]
    public enum EvaluationType
    {
        [EnumMember(Value = "MATCHES")] MATCHES,
        [EnumMember(Value = "DOESNT_MATCH")] DOESNT_MATCH,
        [EnumMember(Value = "CONTAINS")] CONTAINS,
        [EnumMember(Value = "DOESNT_CONTAIN")] DOESNT_CONTAIN,
        [EnumMember(Value = "EQUALS")] EQUALS,
        /// <summary>
        /// The wire value is "DOESNT_EQUALS", not "DOESNT_EQUAL". Changing it breaks matching with
        /// the server.
        /// </summary>
        [EnumMember(Value = "DOESNT_EQUALS")] DOESNT_EQUALS
    }

    [DataContract]
    public enum ExclusionInputType
    {
        [EnumMember(Value = "COOKIE")] COOKIE,
        [EnumMember(Value = "PARAMETER")] PARAMETER,
        [EnumMember(Value = "HEADER")] HEADER,
        [EnumMember(Value = "BODY")] BODY,
        [EnumMember(Value = "QUERYSTRING")] QUERYSTRING
    }

    /// <summary>
    /// Server-side log levels. Names clash with other LogLevel types, so the namespace needs
    /// qualifying where both are imported.
    /// </summary>
    [DataContract]
    public enum LogLevel
    {
        [EnumMember(Value = "DISABLED")] DISABLED,
        [EnumMember(Value = "ERROR")] ERROR,
        [EnumMember(Value = "WARN")] WARN,
        [EnumMember(Value = "INFO")] INFO,
        [EnumMember(Value = "DEBUG")] DEBUG,
        [EnumMember(Value = "TRACE")] TRACE
    }

    /// <summary>
    /// Received in the Settings as the 'type' field. The Agent sends in its settings requests this AS the 'type' field.
    /// This is to identify which form of logging to use. In the case of .NET, this will NEVER be security.
    /// </summary>
    [DataContract]
    public enum LogType
    {
        [EnumMember(Value = "AUDIT")] AUDIT,
        /// <summary>
        /// ERROR here is the log type, not the LogLevel member of the same name.
        /// </summary>
        [EnumMember(Value = "ERROR")] ERROR,
        [EnumMember(Value = "SECURITY")] SECURITY
    }

    [DataContract]
    public enum Operation
    {
        [EnumMember(Value = "NOOP")] NOOP,

        /// <summary>
        /// Indicates that the agent should disable itself
        /// </summary>
        [EnumMember(Value = "DISABLE")] DISABLE
    }

    /// <summary>
    /// Security controls will trigger from different sensors depending on the type
    /// </summary>
    [DataContract]
    public enum PotentialSecurityControlType
    {
        [EnumMember(Value = "VALIDATOR")] VALIDATOR,
        [EnumMember(Value = "SANITIZER")] SANITIZER
    }

    /// <summary>
    /// Constants, so the EnumMember attributes below can reference them and other code can compare
    /// raw mode strings.
    /// </summary>
    public static class ProtectionModeConstants
    {
        public const string Off = "off";
        public const string Monitor = "monitor";
        public const string Block = "block";
        public const string BlockAtPerimeter = "block_at_perimeter";
    }

    [DataContract]
    public enum ProtectionMode
    {
        /// <summary>
        /// All protection disabled
        /// </summary>
        [EnumMember(Value = ProtectionModeConstants.Off)]
        OFF,

        /// <summary>
        /// Protection is set to monitoring activity only
        /// </summary>
        [EnumMember(Value = ProtectionModeConstants.Monitor)]
        MONITORING,

        /// <summary>
        /// All protection AND logging is enabled and activity should be considered as harmful and blocked
        /// with a stacktrace
        /// </summary>
        [EnumMember(Value = ProtectionModeConstants.Block)]
        BLOCKING,

        /// <summary>
        /// Only block untrusted third parties
        /// </summary>
        [EnumMember(Value = ProtectionModeConstants.BlockAtPerimeter)]
        BLOCK_AT_PERIMETER
    }

    /// <summary>
    /// No DataContract attributes, so it is serialized by the serializer's default naming.
    /// </summary>
    public enum RuleAttackResult
    {
        Ineffective, 
        Exploited,
        Blocked,
        BlockedOnEntry,
        Suspicious,
    }

    [DataContract]
    public enum SaveStacktraces
    {
        /// <summary>
        /// The wire values are uppercase and equal the member names.
        /// </summary>
        [EnumMember(Value = "ALL")] ALL,
        [EnumMember(Value = "SOME")] SOME,
        [EnumMember(Value = "NONE")] NONE
    }

    [DataContract]
    public enum ServerEnvironment
    {
        [EnumMember(Value = "DEFAULT")] DEFAULT,
        [EnumMember(Value = "DEVELOPMENT")] DEVELOPMENT,
        [EnumMember(Value = "QA")] QA,
        [EnumMember(Value = "PRODUCTION")] PRODUCTION
    }

    [DataContract]
    public enum UrlMatchingStrategy
    {
        /// <summary>
        /// ALL and ONLY are the only strategies.
        /// </summary>
        [EnumMember(Value = "ALL")] ALL,
        [EnumMember(Value = "ONLY")] ONLY
    }
}
