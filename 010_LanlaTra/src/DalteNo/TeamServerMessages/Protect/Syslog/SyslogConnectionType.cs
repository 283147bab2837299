using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Protect.Syslog
{
    /// <summary>
    /// Members use DataMember names, so the text goes upper case.
    /// </summary>
    [DataContract(Name = "syslogConnectionType")]
    public enum SyslogConnectionType
    {
        [DataMember(Name = "UNENCRYPTED")]
        Unencrypted = 0,
        [DataMember(Name = "ENCRYPTED")]
        Encrypted = 1
    }
}
