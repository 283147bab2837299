using System;
using DalteNo.TeamServerMessages.Security;
#if NETCOREAPP3_0 || NETSTANDARD2_0
using Telrario.AspNetCore.NetStandard.ExternalDependencies;
using System.Runtime.Serialization;
using Newtonsoft.Json;
#endif

using LanlaTra.NetCore.Shared.Util.Extensions;

namespace DalteNo.TeamServerMessages.ApplicationActivity
{
    /// <summary>
    /// Represents specific application inventory information intended for send to Telrario TeamServer
    /// </summary>
    [DataContract]
    public record ApplicationInventoryComponent
    {
        /// <summary>
        /// Parameterless constructor
        /// </summary>
        public ApplicationInventoryComponent()
        {

        }

        /// <summary>
        /// Convenience constructor to set all values at once
        /// </summary>
        /// <param name="url"></param>
        /// <param name="type"></param>
        /// <param name="remoteHost"></param>
        /// <param name="remotePort"></param>
        /// <param name="vendor"></param>
        public ApplicationInventoryComponent(string url, string type, string remoteHost, string remotePort, string vendor)
        {
            Url = url;
            Type = type;
            RemoteHost = remoteHost;
            RemotePort = remotePort;
            Vendor = vendor;
        }
        /// <summary>
        /// Represents details about the remote application the application interacts with
        /// </summary>
        [DataMember(Name = "url")]
        public string Url { get; init; }
        /// <summary>
        /// Represents a textual representation of the type of remote application
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; init; }
        /// <summary>
        /// Represents the hostname of the remote application
        /// </summary>
        [DataMember(Name = "remoteHost")]
        public string RemoteHost { get; init; }
        /// <summary>
        /// Represents the port that the remote application is using for communications
        /// </summary>
        [DataMember(Name = "remotePort")]
        public string RemotePort { get; init; }
        /// <summary>
        /// Represents a textual expression of the remote application vendor
        /// </summary>
        [DataMember(Name = "vendor")]
        public string Vendor { get; init; }
    }
}
