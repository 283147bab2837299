/*
 * Describes one preflight message: the application's language, name, path and version, a code
 * string, a data string and an integer key. It also carries a list of route-coverage entries.
 * Every member is a data-contract member with a camel-case key, except the session id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public class PreflightMessageDTM
    {
        [DataMember(Name = "appLanguage")]
        public string AppLanguage { get; set; }

        [DataMember(Name = "appName")]
        public string AppName { get; set; }

        [DataMember(Name = "appPath")]
        public string AppPath { get; set; }

        [DataMember(Name = "appVersion")]
        public string AppVersion { get; set; }

        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "data")]
        public string Data { get; set; }

        [DataMember(Name = "key")]
        public int Key { get; set; }

        [DataMember(Name = "routes")]
        public List<RouteBasedCoverageDTM> Routes { get; set; }

        /// <summary>
        /// The property name differs from its wire key, which is "session_id". Renaming the
        /// property leaves the payload unchanged, but changing the Name string breaks readers that
        /// expect that key.
        /// </summary>
        [DataMember(Name = "session_id")]
        public string EndorsedSessionId { get; set; }
    }
}
