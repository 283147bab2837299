namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Assess rule
    /// </summary>
    public class AssessRule
    {
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="AssessRule"/> is enable.
        /// </summary>
        /// <value>
        ///   <c>true</c> if enable; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty("enable")]
        public bool? Enable { get; set; }
    }
}
