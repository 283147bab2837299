/*
 * Describes a token check by the token's name, the value expected and the value presented, each
 * serialized under its own camel-case data-contract key.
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
