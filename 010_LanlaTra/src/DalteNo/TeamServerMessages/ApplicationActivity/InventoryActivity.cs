using System.Collections.Concurrent;
using System.Collections.Generic;
#if Classic
using Telrario.AspNetCore.Classic.ExternalDependencies;
#endif
#if NETCOREAPP3_0 || NETSTANDARD2_0
using System.Runtime.Serialization;
using Newtonsoft.Json;
#endif

namespace DalteNo.TeamServerMessages.ApplicationActivity
{
    [DataContract]
    public class InventoryActivity
    {
        /// <summary>
        /// Browsers to be recorded on the server
        /// </summary>
        [DataMember(Name = "browsers")]
        public List<string> Browsers { get; set; }
        /// <summary>
        /// Application technologies (frameworks) to be recorded on the server by name
        /// </summary>
        [DataMember(Name = "technologies")]
        public List<string> Technologies { get; set; }
        /// <summary>
        /// Urls to be recorded on the server
        /// </summary>
        [DataMember(Name = "urls")]
        public List<string> Urls { get; set; }
        /// <summary>
        /// Application libraries to be recorded on the server by hash
        /// </summary>
        [DataMember(Name = "libraries")]
        public List<ApplicationInventoryLibrary> Libraries { get; set; }
        /// <summary>
        /// Application architecture components (frameworks) to be recorded on the server by name
        /// </summary>
        [DataMember(Name = "architecture")]
        public List<ApplicationInventoryComponent> ArchitectureComponents { get; set; }
        /// <summary>
        /// QueryCount to be recorded on the server by name
        /// </summary>
        [DataMember(Name = "queries")]
        public int QueryCount { get; set; }
        /// <summary>
        /// HttpCallCount to be recorded on the server by name
        /// </summary>
        [DataMember(Name = "httpCalls")]
        public int HttpCallCount { get; set; }
        /// <summary>
        /// RequestCount to be recorded on the server by name
        /// </summary>
        [DataMember(Name = "urlCount")]
        public int RequestCount { get; set; }
        
        /// <summary>
        /// Duration of time this webserver has accumulated activity in queries/http/urls before sending to TeamServer.
        /// </summary>
        [DataMember(Name = "activityDuration")]
        public long ActivityDurationMs { get; set; }
    }

    #region ClassString

    [DataContract]
    public class ApplicationInventoryLibrary
    {
        [DataMember(Name = "sha1")]
        public string Sha1 { get; set; }

        [DataMember(Name = "count")]
        public long Count { get; set; }
    }
    #endregion
}
