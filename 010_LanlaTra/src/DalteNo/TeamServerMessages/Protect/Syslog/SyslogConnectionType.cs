using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Protect.Syslog
{
    /// <summary>
    /// Members use EnumMember values, so the text goes upper case.
    /// </summary>
    [DataContract(Name = "syslogConnectionType")]
    public enum SyslogConnectionType
    {
        [EnumMember(Value = "UNENCRYPTED")]
        Unencrypted = 0,
        [EnumMember(Value = "ENCRYPTED")]
        Encrypted = 1
    }
}
