/*
 * Top-level settings payload: Newtonsoft fills each property from the JSON key named in its
 * attribute, and any section absent from the input stays null for callers to check.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
	public class ApplicationSettings
	{
		[JsonProperty("protect")]
		public ApplicationSettingsProtect Protect { get; set; }

		[JsonProperty("assess")]
		public ApplicationSettingsAssess Assess { get; set; }

		[JsonProperty("exclusions")]
		public ApplicationSettingsExclusions Exclusions { get; set; }

		[JsonProperty("sensitive_data_masking_policy")]
		public SensitiveDataPolicy SensitiveDataMaskingPolicy { get; set; }

		[JsonProperty("session_id")]
		public string SessionId { get; set; }
	}
}
