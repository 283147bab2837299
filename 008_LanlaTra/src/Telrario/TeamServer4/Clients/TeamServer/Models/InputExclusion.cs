using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Input exclusion; adds a type string to the shared exclusion fields.
    /// </summary>
    public class InputExclusion : Exclusion
    {
        private string type = null;

        /// <summary>
        /// Return the exclusion type
        /// </summary>
        /// <value>Return the exclusion type</value>
        [JsonProperty("type")]
        public string Type { get { return type; } set { type = value; } }
    }

}
