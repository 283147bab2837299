/*
 * Carries one inventory report as a data contract, mapping each property to the wire key given in
 * its DataMember name. Every list starts as null rather than empty, so consumers must treat an
 * unset list as absent. The counts and the duration are plain numbers that callers fill in.
 */
namespace DalteNo.TeamServerMessages
{
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	[DataContract]
	public class InventoryActivity
	{
		[DataMember(Name = "browsers")]
		public List<string> Browsers { get; set; } = null;

		[DataMember(Name = "technologies")]
		public List<string> Technologies { get; set; } = null;

		[DataMember(Name = "urls")]
		public List<string> Urls { get; set; } = null;

		[DataMember(Name = "libraries")]
		public List<ApplicationInventoryLibrary> Libraries { get; set; } = null;

		[DataMember(Name = "architecture")]
		public List<ApplicationInventoryComponent> ArchitectureComponents { get; set; } = null;

		[DataMember(Name = "queries")]
		public int QueryCount { get; set; }

		[DataMember(Name = "httpCalls")]
		public int HttpCallCount { get; set; }

		[DataMember(Name = "urlCount")]
		public int RequestCount { get; set; }

		[DataMember(Name = "activityDuration")]
		public long ActivityDurationMs { get; set; }
	}
}
