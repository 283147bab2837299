using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Masking policy. MaskHttpBody is nullable, so a null value means not sent, which differs from
    /// false.
    /// </summary>
    public class SensitiveDataPolicy
    {
        private bool? maskHttpBody = null;
        private List<SensitiveDataRule> rules = null;

        /// <summary>
        /// Return the mask_http_body
        /// </summary>
        /// <value>Return the mask HTTP Body</value>
        [JsonProperty("mask_http_body")]
        public bool? MaskHttpBody { get { return maskHttpBody; } set { maskHttpBody = value; } }

        /// <summary>
        /// Return the rules
        /// </summary>
        /// <value>Return the rules</value>
        [JsonProperty("rules")]
        public List<SensitiveDataRule> Rules { get { return rules; } set { rules = value; } }
    }

}
