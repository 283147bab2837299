/*
 * One event source of an observed route; required, but settable after construction, unlike the
 * init-only models.
 */
using System;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
    public class EventSource
    {
        [JsonProperty("name")]
        public required string Name { get; set; }

        [JsonProperty("type")]
        public required string Type { get; set; }
    }
}
