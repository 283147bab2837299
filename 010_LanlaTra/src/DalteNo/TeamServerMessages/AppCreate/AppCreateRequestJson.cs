/*
 * Carries the fields of an application create request as a data contract; each property maps to
 * the JSON key named in its DataMember attribute, and Instrumentation nests the protect settings
 * object.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
	[DataContract]
	public class AppCreateRequestJson
	{
		[DataMember( Name = "group" ) ]
		public string Group { get; set; }

		[DataMember( Name = "code" ) ]
		public string Code { get; set; }

		[DataMember( Name = "tags" ) ]
		public string Tags { get; set; }

		[DataMember( Name = "metadata" ) ]
		public string Metadata { get; set; }

		[DataMember( Name = "session_id" ) ]
		public string SessionId { get; set; }

		[DataMember( Name = "session_metadata" ) ]
		public string SessionMetadata { get; set; }

		[DataMember( Name = "instrumentation" ) ]
		public AppCreateInstrumentationSettings Instrumentation { get; set; }
	}
}
