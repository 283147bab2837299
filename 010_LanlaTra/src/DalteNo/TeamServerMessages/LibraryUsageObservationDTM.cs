/*
 * Data contract pairing an id string with a list of names, serialized under the keys "id" and
 * "names".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace DalteNo.TeamServerMessages {
    [DataContract]
    public class LibraryUsageObservationDTM {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "names")]
        public List<string> Names { get; set; }
    }
}
