using Newtonsoft.Json;

namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    /// <summary>
    /// JSON deserializable container for Azure Functions host data.
    /// </summary>
    [JsonObject()]
    public class HostData
    {
        /// <summary>
        /// The "extensions" property.
        /// </summary>
        [JsonProperty("extensions")]
        public Extensions Extensions { get; set; }
    }

    /// <summary>
    /// JSON deserializable container for Azure Functions host extensions data.
    /// </summary>
    public class Extensions
    {

        /// <summary>
        /// The "http" property.
        /// </summary>
        [JsonProperty("http")]
        public Http Http { get; set; }
    }

    /// <summary>
    /// JSON deserializable container for Azure Functions host HTTP data.
    /// </summary>
    public class Http
    {
        /// <summary>
        /// The "routePrefix" property.
        /// </summary>
        [JsonProperty("routePrefix")]
        public string RoutePrefix { get; set; }
    }
}
