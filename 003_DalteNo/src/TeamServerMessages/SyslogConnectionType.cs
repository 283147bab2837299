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
        /// The DataMember names give the upper-case text that each member takes in serialized form.
        /// </summary>
        [DataMember(Name = "UNENCRYPTED")]
        Unencrypted,

        [DataMember(Name = "ENCRYPTED")]
        Encrypted
    }
}
