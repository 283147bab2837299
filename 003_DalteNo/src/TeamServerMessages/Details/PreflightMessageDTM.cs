/*
 * Data contract for one preflight message: application details, a code, a data string, an integer
 * key, route coverage entries and a session id. Every member starts null or zero.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract()]
    public class PreflightMessageDTM
    {
        public PreflightMessageDTM() { }

        //Application language
        [DataMember(Name = "appLanguage")]
        public string AppLanguage { get; set; }

        //Application name
        [DataMember(Name = "appName")]
        public string AppName { get; set; }

        /// <summary>
        /// Serialized as "appPath", next to the name and version fields.
        /// </summary>
        [DataMember(Name = "appPath")]
        public string AppPath { get; set; }

        //Application version.
        [DataMember(Name = "appVersion")]
        public string AppVersion { get; set; }

        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "data")]
        public string Data { get; set; }

        //Preflight message key.
        [DataMember(Name = "key")]
        public int Key { get; set; }

        /// <summary>
        /// Route coverage entries for this message; left null unless assigned.
        /// </summary>
        [DataMember(Name = "routes")]
        public List<RouteBasedCoverageDTM> Routes { get; set; }

        /// <summary>
        /// The property name differs from its wire name, so JSON carries this value under
        /// "session_id".
        /// </summary>
        [DataMember(Name = "session_id")]
        public string EndorsedSessionId { get; set; }
    }
}
