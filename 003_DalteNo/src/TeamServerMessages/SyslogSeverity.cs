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
        [DataMember(Name = "EMERGENCY")]
        Emergency,

        [DataMember(Name = "ALERT")]
        Alert,

        [DataMember(Name = "CRITICAL")]
        Critical,

        [DataMember(Name = "ERROR")]
        Error,

        [DataMember(Name = "WARNING")]
        Warning,

        [DataMember(Name = "NOTICE")]
        Notice,

        [DataMember(Name = "INFORMATIONAL")]
        Informational,

        [DataMember(Name = "DEBUG")]
        Debug
    }
}
