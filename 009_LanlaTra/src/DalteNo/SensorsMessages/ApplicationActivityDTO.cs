using System.Collections.Generic;
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
	/// <summary>
	/// Sent to TeamServer when the app instance starts up and every time an configuration policy is received from TS.
	/// </summary>
	[ProtoContract]
	public class ApplicationActivityDTO : SensorMessageDTO
	{
        /// <summary>Full application path.</summary>
		[ProtoMember(1)]
		public string AppPath { get; set; }

        /// <summary>Server path.</summary>
        [ProtoMember(2)]
		public string ServerPath { get; set; }
	

        /// <summary>Serialized associated request for this activity.</summary>
		[ProtoMember(3)]
		public string ApplicationActivityRequestJson { get; set; }

        /// <summary>
        /// Map of sampled enhancers: falcon log ids with a count to represent the number of times it was logged 
        /// for this given app activity
        /// </summary>
        [ProtoMember(4)]
        public Dictionary<long, int> LogEnhancers { get; set; }
	}
}
