using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Every member serialises as its own name, so renaming a member changes the value on the wire.
    /// </summary>
    [DataContract]
    public enum SaveStacktraces
    {
        [EnumMember(Value = nameof(ALL))]
        ALL,
        [EnumMember(Value = nameof(SOME))]
        SOME,
        [EnumMember(Value = nameof(NONE))]
        NONE
    }

    [DataContract]
    public enum ConditionInputType
    {
        [EnumMember(Value = nameof(USERAGENT))]
        USERAGENT,
        [EnumMember(Value = nameof(REFERER))]
        REFERER,
        [EnumMember(Value = nameof(URL))]
        URL,
        [EnumMember(Value = nameof(PARAMETER))]
        PARAMETER,
        [EnumMember(Value = nameof(HEADER))]
        HEADER,
        [EnumMember(Value = nameof(CODE))]
        CODE,
    }

    [DataContract]
    public enum EvaluationType
    {
        [EnumMember(Value = nameof(MATCHES))]
        MATCHES,
        [EnumMember(Value = nameof(DOESNT_MATCH))]
        DOESNT_MATCH,
        [EnumMember(Value = nameof(CONTAINS))]
        CONTAINS,
        [EnumMember(Value = nameof(DOESNT_CONTAIN))]
        DOESNT_CONTAIN,
        [EnumMember(Value = nameof(EQUALS))]
        EQUALS,
        [EnumMember(Value = nameof(DOESNT_EQUALS))]
        DOESNT_EQUALS
    }

    [DataContract]
    public enum ExclusionInputType
    {
        [EnumMember(Value = nameof(COOKIE))]
        COOKIE,
        [EnumMember(Value = nameof(PARAMETER))]
        PARAMETER,
        [EnumMember(Value = nameof(HEADER))]
        HEADER,
        [EnumMember(Value = nameof(BODY))]
        BODY,
        [EnumMember(Value = nameof(QUERYSTRING))]
        QUERYSTRING
    }

    /// <summary>
    /// List of protection modes supported within the TeamServer. These MUST match with the strings constants defined in ProtectionModeConstants.
    /// </summary>
    [DataContract]
    public enum ProtectionMode
    {
        [EnumMember(Value = ProtectionModeConstants.Off)]
        OFF,

        [EnumMember(Value = ProtectionModeConstants.Monitor)]
        MONITORING,

        [EnumMember(Value = ProtectionModeConstants.Block)]
        BLOCKING,

        [EnumMember(Value = ProtectionModeConstants.BlockAtPerimeter)]
        BLOCK_AT_PERIMETER
    }

    /// <summary>
    /// Lists valid string values for protection mode supported within the TeamServer.
    /// </summary>
    public static class ProtectionModeConstants
    {
        public const string Off = "off";
        public const string Monitor = "monitor";
        public const string Block = "block";
        public const string BlockAtPerimeter = "block_at_perimeter";
    }

    [DataContract]
    public enum Operation
    {
        [EnumMember(Value = nameof(NOOP))]
        NOOP,
        [EnumMember(Value = nameof(DISABLE))]
        DISABLE
    }

    [DataContract]
    public enum ServerEnvironment
    {
        [EnumMember(Value = nameof(DEFAULT))]
        DEFAULT,
        [EnumMember(Value = nameof(DEVELOPMENT))]
        DEVELOPMENT,
        [EnumMember(Value = nameof(QA))]
        QA,
        [EnumMember(Value = nameof(PRODUCTION))]
        PRODUCTION
    }

    [DataContract]
    public enum PotentialSecurityControlType
    {
        [EnumMember(Value = nameof(VALIDATOR))]
        VALIDATOR,
        [EnumMember(Value = nameof(SANITIZER))]
        SANITIZER
    }

    [DataContract]
    public enum LogType
    {
        [EnumMember(Value = nameof(AUDIT))]
        AUDIT,
        [EnumMember(Value = nameof(ERROR))]
        ERROR,
        [EnumMember(Value = nameof(SECURITY))]
        SECURITY
    }

    [DataContract]
    public enum LogLevel
    {
        [EnumMember(Value = nameof(DISABLED))]
        DISABLED,
        [EnumMember(Value = nameof(ERROR))]
        ERROR,
        [EnumMember(Value = nameof(WARN))]
        WARN,
        [EnumMember(Value = nameof(INFO))]
        INFO,
        [EnumMember(Value = nameof(DEBUG))]
        DEBUG,
        [EnumMember(Value = nameof(TRACE))]
        TRACE,
    }

    /// <summary>
    /// Not a DataContract, so these names do not carry the EnumMember mapping the other enums use.
    /// </summary>
    public enum RuleAttackResult
    {
        /// <summary>
        /// The attack had no effect, but does look like a possible attack vector.
        /// </summary>
        Ineffective,
        /// <summary>
        /// The attack was successful and should be an actionable vulnerability.
        /// </summary>
        Exploited,
        /// <summary>
        /// The attack was successfully blocked.
        /// </summary>
        Blocked,
        /// <summary>
        /// Blocked at the point the request was received.
        /// </summary>
        BlockedOnEntry,
        /// <summary>
        /// Observed execution of a potential attack vector that will be monitored. Triggers in monitor mode.
        /// </summary>
        Suspicious,
    }
}
