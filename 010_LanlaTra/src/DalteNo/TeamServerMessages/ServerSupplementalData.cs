/*
 * Data contract for supplemental server details (container, OS, .NET version, CPU architecture)
 * plus free-form custom properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class ServerSupplementalData
    {
        public ServerSupplementalData() 
        {
            // Only instances built through this constructor begin with an empty dictionary;
            // DataContractSerializer creates objects without running constructors, so after
            // deserialization CustomProperties holds whatever "custom" carried.
            this.CustomProperties = new Dictionary<string, object>();
        }

        [DataMember(Name = "container.name")]
        public string ContainerName { get; set; }

        [DataMember(Name = "container.version")]
        public string ContainerVersion { get; set; }
        
        [DataMember(Name = "os.name")]
        public string OSName { get; set; }

        [DataMember(Name = "dotnet.version")]
        public string DotNetVersion { get; set; }
        
        [DataMember(Name = "cpu.architecture")]
        public string CPUArchitecture { get; set; }

        [DataMember(Name = "custom")]
        public Dictionary<string, object> CustomProperties { get; set; }
    }
}
