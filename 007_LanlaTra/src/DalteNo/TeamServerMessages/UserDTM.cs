/*
 * Serializes a user's authenticated id under the key "authenticatedId".
 */
namespace DalteNo.TeamServerMessages
{
	using System.Runtime.Serialization;
	using System.Security.Principal;

	[DataContract]
	public class UserDTM
	{
		[DataMember(Name = "authenticatedId")]
		public string AuthenticatedId { get; set; }
	}
}
