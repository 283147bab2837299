using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    ///<summary>PotentialSecurityControlType message definition class.</summary>
    [ProtoContract]
    [DataContract]
    public enum PotentialSecurityControlType
    {
        /// <summary>Validator message definition value.</summary>
        VALIDATOR = 0,

        /// <summary>Sanitizer message definition value.</summary>
        SANITIZER = 1
    }
}
