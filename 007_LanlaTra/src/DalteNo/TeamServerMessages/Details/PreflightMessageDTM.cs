/*
 * Data contract for one preflight message, carrying app details, a code, a data string, an integer
 * key and a list of finding routes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using DalteNo.TeamServerMessages.Finding;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public class PreflightMessageDTM
    {
        [DataMember(Name = "appLanguage")] public string AppLanguage { get; set; }

        [DataMember(Name = "appName")] public string AppName { get; set; }

        [DataMember(Name = "appPath")] public string AppPath { get; set; }

        [DataMember(Name = "appVersion")] public string AppVersion { get; set; }

        [DataMember(Name = "code")] public string Code { get; set; }

        [DataMember(Name = "data")] public string Data { get; set; }

        /// <summary>
        /// Key is an int and so defaults to 0 when it is not set.
        /// </summary>
        [DataMember(Name = "key")] public int Key { get; set; }

        [DataMember(Name = "routes")] public List<FindingRouteDTM> Routes { get; set; }

        /// <summary>
        /// The wire key is "session_id" rather than the property name, so serialized data follows
        /// the attribute and not the C# name.
        /// </summary>
        [DataMember(Name = "session_id")] public string EndorsedSessionId { get; set; }
    }
}
