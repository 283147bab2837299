using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Activity the agent observed for one application during a reporting period.
    /// </summary>
    [DataContract]
    public class InventoryActivity
    {
        /// <summary>
        /// List of all of the unique non-bot Browser strings
        /// </summary>
        [DataMember(Name = "browsers")]
        public List<string> Browsers { get; set; }

        /// <summary>
        /// List of technologies used by the application
        /// </summary>
        [DataMember(Name = "technologies")]
        public List<string> Technologies { get; set; }

        /// <summary>
        /// List of all non-bot unique URLs seen
        /// </summary>
        [DataMember(Name = "urls")]
        public List<string> Urls { get; set; }

        /// <summary>
        /// List of libraries found, keyed on SHA-1
        /// </summary>
        [DataMember(Name = "libraries")]
        public List<ApplicationInventoryLibrary> Libraries { get; set; }

        /// <summary>
        /// List of distinct components within the application
        /// </summary>
        [DataMember(Name = "architecture")]
        public List<ApplicationInventoryComponent> ArchitectureComponents { get; set; }

        /// <summary>
        /// Number of queries to a database or API
        /// </summary>
        [DataMember(Name = "queries")]
        public int QueryCount { get; set; }

        /// <summary>
        /// number of HTTP requests made by this application. Calls to other services
        /// such as microservices would be included here
        /// </summary>
        [DataMember(Name = "httpCalls")]
        public int HttpCallCount { get; set; }

        /// <summary>
        /// number of unique requests made to the application in this report
        /// </summary>
        [DataMember(Name = "urlCount")]
        public int RequestCount { get; set; }

        /// <summary>
        /// Duration of activity in milliseconds
        /// </summary>
        [DataMember(Name = "activityDuration")]
        public long ActivityDurationMs { get; set; }

        /// <summary>
        /// Optional list of routes
        /// </summary>
        [DataMember(Name = "routes")]
        public List<DalteNo.TeamServerMessages.Details.RouteBasedCoverageDTM> Routes { get; set; }
    }


    /// <summary>
    /// Various details about a library
    /// </summary>
    [DataContract]
    public class ApplicationInventoryLibrary
    {
        /// <summary>
        /// SHA-1 of this library
        /// </summary>
        [DataMember(Name = "sha1")]
        public string Sha1 { get; set; }

        /// <summary>
        /// The number of times this library is seen during the logging period
        /// </summary>
        [DataMember(Name = "count")]
        public long Count { get; set; }
    }

    /// <summary>
    /// Details about a component
    /// </summary>
    [DataContract]
    public class ApplicationInventoryComponent
    {
        /// <summary>
        /// The call URL
        /// </summary>
        [DataMember(Name = "url")]
        public string Url { get; set; }

        /// <summary>
        /// Type of call. The following options are available:
        ///  - http
        ///  - database
        ///  - rpc
        ///  - ws (web service)
        ///  - api
        ///  - unknown
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// name or IP address of the remote host
        /// </summary>
        [DataMember(Name = "remoteHost")]
        public string RemoteHost { get; set; }

        /// <summary>
        /// IP port number
        /// </summary>
        [DataMember(Name = "remotePort")]
        public int RemotePort { get; set; }

        /// <summary>
        /// Vendor of the component, such as Oracle or MySQL
        /// </summary>
        [DataMember(Name = "vendor")]
        public string Vendor { get; set; }
    }
}
