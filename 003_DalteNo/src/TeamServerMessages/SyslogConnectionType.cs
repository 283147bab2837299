using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Enum of supported syslog connection types.
    /// </summary>
    [DataContract(Name = "syslogConnectionType")]
    public enum SyslogConnectionType
    {
        /// <summary>
        /// The EnumMember values give the upper-case text that each member takes in serialized form.
        /// </summary>
        [EnumMember(Value = "UNENCRYPTED")]
        Unencrypted,

        [EnumMember(Value = "ENCRYPTED")]
        Encrypted
    }
}
