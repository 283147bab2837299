/*
 * Holds application settings read and written by Newtonsoft.Json, with each JsonProperty attribute
 * binding a lowercase JSON key to a property.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
   public class ApplicationSettings
   {
      [JsonProperty( "protect" )]
      public ApplicationSettingsProtect Protect { get; set; }

      [JsonProperty( "assess" )]
      public ApplicationSettingsAssess Assess { get; set; }

      [JsonProperty( "exclusions" )]
      public ApplicationSettingsExclusions Exclusions { get; set; }

      /// <summary>
      /// The JSON key comes from the attribute, not the property name, so renaming the property
      /// leaves the wire format unchanged.
      /// </summary>
      [JsonProperty( "sensitive_data_masking_policy" )]
      public SensitiveDataPolicy SensitiveDataMaskingPolicy { get; set; }

      [JsonProperty( "session_id" )]
      public string SessionId { get; set; }

   }
}
