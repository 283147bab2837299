/*
 * Wraps a list of preflight messages, serialized as the "messages" array of a data-contract
 * payload.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public class PreflightDTM
    {
        [DataMember(Name = "messages")]
        public List<PreflightMessageDTM> Messages { get; set; }
    }
}
