/*
 * Data contract pairing a method string with an integer response code, serialized as "method" and
 * "responseCode"; defaults are null and zero.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract()]
    public class MethodTamperingDetailsDTM
    {
        public MethodTamperingDetailsDTM() { }

        [DataMember(Name = "method")]
        public string Method { get; set; }

        [DataMember(Name = "responseCode")]
        public int ResponseCode { get; set; }
    }
}
