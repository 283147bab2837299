/*
 * JSON shape for the part of host.json read here, extensions.http.routePrefix, with each level
 * mapped by its property name through Newtonsoft.Json attributes.
 */
using Newtonsoft.Json;

namespace JalveMex.RouteCoverage.AzureFunctions
{
    [JsonObject]
    public class HostData
    {
        [JsonProperty("extensions")]
        public Extensions Extensions { get; set; }
    }

    public class Extensions
    {
        [JsonProperty("http")]
        public Http Http { get; set; }
    }

    public class Http
    {
        [JsonProperty("routePrefix")]
        public string RoutePrefix { get; set; }
    }
}
