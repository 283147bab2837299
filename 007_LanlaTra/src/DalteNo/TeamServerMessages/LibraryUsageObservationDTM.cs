/*
 * Serializable message that pairs an "id" string with a list of "names". Either member can be null
 * when it is absent.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class LibraryUsageObservationDTM
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }
        [DataMember(Name = "names")]
        public List<string> Names { get; set; }
    }
}
