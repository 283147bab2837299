using DalteNo;
using DalteNo.TeamServerMessages;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Server environment details; JSON keys contain dots, so they are set by Name rather than the
    /// property names.
    /// </summary>
    [DataContract()]
    public class ServerSupplementalData
    {
        public ServerSupplementalData()
        {
            // Created empty so callers can add custom entries without a null check; values are
            // object, so each must be serializable by the data contract serializer.
            CustomProperties = new Dictionary<string, object>();
        }

        /// <summary>
        /// web server capabilities and language we are protecting
        /// </summary>
        [DataMember(Name = "container.name")]
        public string ContainerName { get; set; }
        
        /// <summary>
        /// verison of server/language that we are protecting
        /// </summary>
        [DataMember(Name = "container.version")]
        public string ContainerVersion { get; set; }
        
        /// <summary>
        /// OS name
        /// </summary>
        [DataMember(Name = "os.name")]
        public string OSName { get; set; }
        
        /// <summary>
        /// .net version of server
        /// </summary>
        [DataMember(Name = "dotnet.version")]
        public string DotNetVersion { get; set; }
        
        /// <summary>
        /// CPU architecture
        /// </summary>
        [DataMember(Name = "cpu.architecture")]
        public string CPUArchitecture { get; set; }
        
        /// <summary>
        ///  custom properties
        /// </summary>
        [DataMember(Name = "custom")]
        public Dictionary<String, object> CustomProperties {get; set;}
    }
}
