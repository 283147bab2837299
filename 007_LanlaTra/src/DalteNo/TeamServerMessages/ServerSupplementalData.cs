using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// A message that holds server supplemental data about itself.
    /// </summary>
    [DataContract]
    public class ServerSupplementalData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerSupplementalData"/> class.
        /// </summary>
        public ServerSupplementalData()
        {
            // Pre-populated so callers can add custom properties without a null check; an empty
            // dictionary is still serialized under "custom" unless replaced with null.
            CustomProperties = new Dictionary<string, object>();
        }

        /// <summary>
        /// Gets or sets a name of the server.
        /// </summary>
        [DataMember(Name = "container.name")]
        public string ContainerName { get; set; }

        /// <summary>
        /// Gets or sets a version of the server.
        /// </summary>
        [DataMember(Name = "container.version")]
        public string ContainerVersion { get; set; }

        /// <summary>
        /// Gets or sets an OS the server runs on.
        /// </summary>
        [DataMember(Name = "os.name")]
        public string OSName { get; set; }

        /// <summary>
        /// Gets or sets a DotNet version of the server.
        /// </summary>
        [DataMember(Name = "dotnet.version")]
        public string DotNetVersion { get; set; }

        /// <summary>
        /// Gets or sets a CPU architecture.
        /// </summary>
        [DataMember(Name = "cpu.architecture")]
        public string CPUArchitecture { get; set; }

        /// <summary>
        /// Gets or sets a dictionary of custom properties.
        /// </summary>
        [DataMember(Name = "custom")]
        public Dictionary<string, object> CustomProperties { get; set; }
    }
}
