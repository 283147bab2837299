/*
 * Wraps one nullable flag under the JSON key "enable", where null means absent or null, which is
 * distinct from false.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class AssessRule
    {
        private bool? enable;

        [JsonProperty("enable")]
        public bool? Enable
        {
            get { return enable; }
            set { enable = value; }
        }
    }
}
