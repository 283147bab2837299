/*
 * Carries the server platform version as separate build, major, minor and service pack strings
 * plus a list of update entries, each with a data contract name and a protobuf field number.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.AppUpdate
{
	/// <summary>
	/// Receives information about the server's environment.
	/// </summary>
	[DataContract]
    [ProtoContract]
    public class PlatformDTM
	{
        [DataMember(Name = "build")] [ProtoMember(1)]
        public string Build { get; set; }

        [DataMember(Name = "major")] [ProtoMember(2)]
        public string Major { get; set; }

        [DataMember(Name = "minor")] [ProtoMember(3)]
        public string Minor { get; set; }
        
        [DataMember(Name = "servicePack")] [ProtoMember(4)]
        public string ServicePack { get; set; }
        
        /// <summary>
        /// Stays null unless a caller assigns a list.
        /// </summary>
        [DataMember(Name = "updates")] [ProtoMember(5)]
        public List<string> Updates { get; set; }
    }
}
