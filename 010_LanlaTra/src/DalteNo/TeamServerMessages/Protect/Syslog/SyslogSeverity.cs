using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Protect.Syslog
{
    [DataContract(Name = "syslogSeverity")]
    public enum SyslogSeverity
    {
        /// <summary>
        /// Unknown and Emergency both equal 0, so a value of 0 cannot tell them apart.
        /// </summary>
        Unknown = 0,
        [DataMember(Name = "EMERGENCY")]
        Emergency = 0,
        [DataMember(Name = "ALERT")]
        Alert = 1,
        [DataMember(Name = "CRITICAL")]
        Critical = 2,
        [DataMember(Name = "ERROR")]
        Error = 3,
        [DataMember(Name = "WARNING")]
        Warning = 4,
        [DataMember(Name = "NOTICE")]
        Notice = 5,
        [DataMember(Name = "INFO")]
        Info = 6,
        [DataMember(Name = "DEBUG")]
        Debug = 7
    }
}
