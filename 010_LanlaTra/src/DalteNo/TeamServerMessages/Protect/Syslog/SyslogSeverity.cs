/*
 * Syslog severities numbered 0 Emergency to 7 Debug as in standard syslog, serialized as
 * upper-case text under the contract name syslogSeverity.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Protect.Syslog
{
    [DataContract(Name = "syslogSeverity")]
    public enum SyslogSeverity
    {
        /// <summary>
        /// Unknown and Emergency both have the value 0, so a zero value equals either name.
        /// </summary>
        Unknown = 0,
        [EnumMember(Value = "EMERGENCY")]
        Emergency = 0,
        [EnumMember(Value = "ALERT")]
        Alert = 1,
        [EnumMember(Value = "CRITICAL")]
        Critical = 2,
        [EnumMember(Value = "ERROR")]
        Error = 3,
        [EnumMember(Value = "WARNING")]
        Warning = 4,
        [EnumMember(Value = "NOTICE")]
        Notice = 5,
        [EnumMember(Value = "INFO")]
        Info = 6,
        [EnumMember(Value = "DEBUG")]
        Debug = 7
    }
}
