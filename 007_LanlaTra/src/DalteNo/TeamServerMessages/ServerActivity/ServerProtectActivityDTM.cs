/*
 * Data contract with one member, a map from long keys to int values, serialized as "logEnhancers".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerActivity
{
    [DataContract]
    public class ServerProtectActivityDTM
    {
        [DataMember(Name = "logEnhancers")]
        public Dictionary<long, int> LogEnhancers { get; set; }
    }
}
