/*
 * Data contract with one string field, serialized under the name "authenticatedId".
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class UserDTM
    {
        [DataMember(Name = "authenticatedId")]
        public string AuthenticatedId
        {
            get;
            set;
        }
    }
}
