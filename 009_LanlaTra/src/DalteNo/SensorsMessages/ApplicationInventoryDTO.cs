using System.Collections.Generic;
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    /// <summary>
    /// Captures application root information and list of discovered routes. Sent up on startup and when configuration changed.
    /// </summary>
	[ProtoContract]
	public class ApplicationInventoryDTO : SensorMessageDTO
	{
        /// <summary>Application Server Host name.</summary>
		[ProtoMember(1)]
		public string ServerHostName { get; set; }

        /// <summary>Application Server name.</summary>
		[ProtoMember(2)]
		public string ServerPath { get; set; }

        /// <summary>Application Server type.</summary>
		[ProtoMember(3)]
		public string ServerType { get; set; }

        /// <summary>Application Language.</summary>
		[ProtoMember(4)]
		public string AppLanguage { get; set; }

        /// <summary>Application Name.</summary>
		[ProtoMember(5)]
		public string AppName { get; set; }

        /// <summary>Application Virtual Path.</summary>
		[ProtoMember(6)]
		public string AppVirtualPath { get; set; }

        /// <summary>Application Physical Path.</summary>
		[ProtoMember(7)]
		public string AppPhysicalPath { get; set; }

        /// <summary>Application session ID for Falcon native applications</summary>
        [ProtoMember(8, IsRequired = false)]
        public string SessionId { get; set; }

        /// <summary>Web routes discovered within codebase.</summary>
		[ProtoMember(9)]
		public List<DiscoveredRouteDTO> Routes { get; set; }
	}

    /// <summary>
    /// Represents a server url (route) and the route params and HTTP verb
    /// </summary>
    [ProtoContract]
    public class DiscoveredRouteDTO
    {
        /// <summary>
        /// class path
        /// </summary>
        [ProtoMember(1)]
        public string Signature { get; set; }

        /// <summary>
        /// Route HTTP verb like 'GET, POST, etc.  
        /// </summary>
        [ProtoMember(2)]
        public string Verb { get; set; }
        
        /// <summary>
        /// Remote web route.
        /// </summary>
        [ProtoMember(3)]
        public string Url { get; set; }
    }
}
