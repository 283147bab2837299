using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Implicit values run 0 for Emergency to 7 for Debug, matching the standard syslog severity
    /// codes, so members must not be reordered.
    /// </summary>
    [DataContract(Name = "syslogSeverity")]
    public enum SyslogSeverity
    {
        [EnumMember(Value = "EMERGENCY")]
        Emergency,

        [EnumMember(Value = "ALERT")]
        Alert,

        [EnumMember(Value = "CRITICAL")]
        Critical,

        [EnumMember(Value = "ERROR")]
        Error,

        [EnumMember(Value = "WARNING")]
        Warning,

        [EnumMember(Value = "NOTICE")]
        Notice,

        [EnumMember(Value = "INFORMATIONAL")]
        Informational,

        [EnumMember(Value = "DEBUG")]
        Debug
    }
}
