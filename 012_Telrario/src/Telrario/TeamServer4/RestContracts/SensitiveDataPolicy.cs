using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Telrario.TeamServer4.RestContracts;
using Telrario.TeamServer4;

namespace Telrario.TeamServer4.RestContracts {
    /// <summary>
    /// Masking policy. MaskHttpBody being null means the value was not sent, which is different
    /// from false.
    /// </summary>
    public class SensitiveDataPolicy {

        private Boolean? maskHttpBody;

        /// <summary>
        /// Gets or sets Senstvdata_Plcy_Body
        /// </summary>
        /// <remarks>
        /// If true, the body content of HTTP requests and responses will be masked per the specified rules
        /// </remarks>
            [JsonProperty(PropertyName = "mask_http_body")]
        public Boolean? MaskHttpBody {
            get { return this.maskHttpBody; }

            set { this.maskHttpBody = value; }
        }

        private List<SensitiveDataRule> rules;

        /// <summary>
        /// Gets or sets Senstvdata_Plcy_Rules
        /// </summary>
        /// <remarks>
        /// List of sensitive data rules
        /// </remarks>
            [JsonProperty(PropertyName = "rules")]
        public List<SensitiveDataRule> Rules {
            get { return this.rules; }

            set { this.rules = value; }
        }
    }

    /// <summary>
    /// One masking rule, with a name and the keywords that go with it. Keywords stays null when the
    /// JSON omits it.
    /// </summary>
    public class SensitiveDataRule {

        private string id;

        /// <summary>
        /// Gets or sets Senstvdata_Rule_Id
        /// </summary>
        /// <remarks>
        /// Name of sensitive data rule
        /// </remarks>
            [JsonProperty(PropertyName = "id")]
        public string Id {
            get { return this.id; }

            set { this.id = value; }
        }

        private List<string> keywords;

        /// <summary>
        /// Gets or sets Senstvdata_Rule_Keywords
        /// </summary>
        /// <remarks>
        /// List of keywords associated with this sensitive data rule
        /// </remarks>
            [JsonProperty(PropertyName = "keywords")]
        public List<string> Keywords {
            get { return this.keywords; }

            set { this.keywords = value; }
        }
    }
}
