/*
 * Descriptive data about the host environment. The DataContract class reports the container, OS,
 * .NET version and CPU under dotted keys, plus a free-form custom map. The two helper classes
 * carry no contract attributes: one formats a framework version, and the other holds three
 * sampling numbers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerSupplementalData
{
    public class FrameworkVersionData
    {
        public Version Version { get; set; }

        public string ServicePack { get; set; }

        public FrameworkVersionData(Version v, string sp)
        {
            this.Version = v;
            this.ServicePack = sp;
        }

        /// <summary>
        /// If ServicePack is null or empty, the result is just the version, or null when there is
        /// no version.
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(this.ServicePack))
            {
                return this.Version == null ? null : this.Version.ToString();
            }
            else
            {
                // String concatenation turns a null Version into an empty string. For example,
                // Version 4.0 with ServicePack "1" gives "4.0 SP1", and a null Version gives "
                // SP1".
                return this.Version + " SP" + this.ServicePack;
            }
        }
    }

    /// <summary>
    /// Plain holder with three integer properties, each defaulting to 0.
    /// </summary>
    public class SamplingConfigCustomProperty
    {
        public int BaseLine { get; set; }
        public int Frequency { get; set; }
        public int Window { get; set; }
    }

    [DataContract]
    public class ServerSupplementalData
    {
        /// <summary>
        /// The wire names contain dots, so they serialize as flat keys and not as nested objects.
        /// </summary>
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

        /// <summary>
        /// The initializer gives the object an empty map from the start, so entries can be added
        /// without a null check.
        /// </summary>
        [DataMember(Name = "custom")]
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }
}
