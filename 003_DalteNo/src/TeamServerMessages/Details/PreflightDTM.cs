/*
 * Wraps a list of preflight messages under the key "messages"; the empty constructor leaves the
 * list null, so callers must assign it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract()]
    public class PreflightDTM
    {
        public PreflightDTM() {}

        //List of preflight messages
        [DataMember(Name = "messages")]
        public List<PreflightMessageDTM> Messages { get; set; }
    }
}
