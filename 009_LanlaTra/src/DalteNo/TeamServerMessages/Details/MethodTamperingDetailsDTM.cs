/*
 * Records an HTTP method string and an integer response code under the "method" and "responseCode"
 * keys.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
	[DataContract]
	public class MethodTamperingDetailsDTM
	{
		[DataMember(Name = "method")]
		public string Method { get; set; }

		[DataMember(Name = "responseCode")]
		public int ResponseCode { get; set; }
	}
}
