/*
 * Carries one bot entry for JSON exchange with the REST api: a name plus two optional flags, each
 * bound to a snake_case key through Newtonsoft.Json attributes. The class holds no logic, and its
 * accessors only read and write their backing fields.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Telrario.TeamServer4.RestContracts;
using Telrario.TeamServer4;

namespace Telrario.TeamServer4.RestContracts {
    public class Bot {

        private string bot;
        /// <summary>
        /// Nullable so that an unset flag can be told apart from an explicit false.
        /// </summary>
        private Boolean? caseSensitive;
        private Boolean? startAnchor;

        /// <summary>
        /// Gets or sets Bot_Name
        /// </summary>
            [JsonProperty(PropertyName = "bot")]
        public string BotName {
            get { return this.bot; }

            set { this.bot = value; }
        }

        /// <summary>
        /// Gets or sets Case_Sensitive
        /// </summary>
            [JsonProperty(PropertyName = "case_sensitive")]
        public Boolean? CaseSensitive {
            get { return this.caseSensitive; }

            set { this.caseSensitive = value; }
        }

        /// <summary>
        /// Gets or sets Start_Anchor
        /// </summary>
            [JsonProperty(PropertyName = "start_anchor")]
        public Boolean? StartAnchor {
            get { return this.startAnchor; }

            set { this.startAnchor = value; }
        }
    }
}
