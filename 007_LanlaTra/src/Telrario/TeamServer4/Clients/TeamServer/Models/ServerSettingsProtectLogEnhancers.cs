/*
 * Describes one log enhancer entry of the protect settings as JSON: a nullable numeric id and five
 * string fields, each stored and returned as given, with no validation or defaults.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ServerSettingsProtectLogEnhancers
    {
        private decimal? _id;
        private string _api;
        private string _format;
        private string _name;
        private string _level;
        private string _type;

        /// <summary>
        /// Declared as decimal? so a missing "id" key yields null instead of 0, and code comparing
        /// ids has to handle that null.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public decimal? Id
        {
            get { return this._id; }
            set { this._id = value; }
        }

        /// <summary>
        /// Each attribute fixes the wire key, so renaming one of these C# properties leaves the
        /// JSON format unchanged, while changing a key string breaks matching with existing data.
        /// </summary>
        [JsonProperty(PropertyName = "api")]
        public string Api
        {
            get { return this._api; }
            set { this._api = value; }
        }

        [JsonProperty(PropertyName = "format")]
        public string Format
        {
            get { return this._format; }
            set { this._format = value; }
        }

        [JsonProperty(PropertyName = "name")]
        public string Name
        {
            get { return this._name; }
            set { this._name = value; }
        }

        [JsonProperty(PropertyName = "level")]
        public string Level
        {
            get { return this._level; }
            set { this._level = value; }
        }

        [JsonProperty(PropertyName = "type")]
        public string Type
        {
            get { return this._type; }
            set { this._type = value; }
        }
    }
}
