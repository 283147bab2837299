using System;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.RestContracts
{
    /// <summary>
    /// Data contract for one log enhancer in the protect settings. Every member is nullable, so a
    /// field absent from the JSON stays null rather than taking a default value.
    /// </summary>
    public class ServerSettingsProtectLogEnhancers
    {
        /// <summary>
        /// Decimal rather than an integer type, so an id sent with a fraction or beyond the long
        /// range still deserializes.
        /// </summary>
        private Decimal? id;
        /// <summary>
        /// The api, format, name, level and type values pass through as raw strings; this class
        /// neither checks nor limits them.
        /// </summary>
        private String api;
        private String format;
        private String name;
        private String level;
        private String type;

        /// <summary>
        /// Gets/sets the id value.
        /// </summary>
        [JsonProperty("id")]
        public Decimal? Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        /// <summary>
        /// Gets/sets the api value.
        /// </summary>
        [JsonProperty("api")]
        public String Api
        {
            get { return this.api; }
            set { this.api = value; }
        }

        /// <summary>
        /// Gets/sets the format value.
        /// </summary>
        [JsonProperty("format")]
        public String Format
        {
            get { return this.format; }
            set { this.format = value; }
        }

        /// <summary>
        /// Gets/sets the name value.
        /// </summary>
        [JsonProperty("name")]
        public String Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        /// <summary>
        /// Gets/sets the level value.
        /// </summary>
        [JsonProperty("level")]
        public String Level
        {
            get { return this.level; }
            set { this.level = value; }
        }

        /// <summary>
        /// Gets/sets the type value.
        /// </summary>
        [JsonProperty("type")]
        public String Type
        {
            get { return this.type; }
            set { this.type = value; }
        }
    }
}
