/*
 * Carries CSRF check details as a data contract, serialized under the camel-case names tokenName,
 * expectedValue and tokenPresented.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public class CsrfDetailsDTM
    {
        [DataMember(Name = "tokenName")]
        public string TokenName { get; set; }
        [DataMember(Name = "expectedValue")]
        public string ExpectedValue { get; set; }
        [DataMember(Name = "tokenPresented")]
        public string TokenPresented { get; set; }
    }
}
