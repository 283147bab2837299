/*
 * Records one observed route: its session id, signature, verb and url as strings, plus the
 * EventSource entries seen on it, held behind a read-only collection interface.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	public class ObservedRoute
	{
		[JsonProperty("session_id")]
		public string SessionId { get; set; }
		[JsonProperty("sources")]
		public IReadOnlyCollection<EventSource> Sources { get; set; }
		[JsonProperty("signature")]
		public string Signature { get; set; }
		[JsonProperty("verb")]
		public string Verb { get; set; }
		[JsonProperty("url")]
		public string Url { get; set; }
	}
}
