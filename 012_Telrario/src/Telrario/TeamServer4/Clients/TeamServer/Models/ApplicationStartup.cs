/*
 * Startup payload whose fields are all plain strings. Metadata, session_metadata and tags each
 * arrive as a single string, so the caller must parse any inner structure.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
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
