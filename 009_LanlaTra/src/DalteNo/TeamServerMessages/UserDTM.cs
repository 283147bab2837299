/*
 * Carries the authenticated user's id under the authenticatedId key.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class UserDTM
    {
        [DataMember(Name = "authenticatedId")]
        public string AuthenticatedId { get; set; }
    }
}
