/*
 * Carries application startup fields that are all strings, metadata, session_metadata and tags
 * included, so this class does no parsing of their contents; absent keys leave null.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	public class ApplicationStartup
	{
		[JsonProperty("code")]
		public string Code { get; set; }
		[JsonProperty("group")]
		public string Group { get; set; }
		[JsonProperty("metadata")]
		public string Metadata { get; set; }
		[JsonProperty("session_id")]
		public string SessionId { get; set; }
		[JsonProperty("session_metadata")]
		public string SessionMetadata { get; set; }
		[JsonProperty("tags")]
		public string Tags { get; set; }
	}
}
