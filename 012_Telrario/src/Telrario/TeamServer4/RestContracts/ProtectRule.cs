using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Telrario.TeamServer4.RestContracts;
using Telrario.TeamServer4;

namespace Telrario.TeamServer4.RestContracts {
    /// <summary>
    /// One protect rule's matchers. Keywords and patterns share the ProtectRuleDefinition shape.
    /// </summary>
    public class ProtectRule {

        private List<ProtectRuleDefinition> keywords;

        /// <summary>
        /// Gets or sets Protect_Rule_Keywords
        /// </summary>
        /// <remarks>
        /// List of keyword definitions for this rule
        /// </remarks>
            [JsonProperty(PropertyName = "keywords")]
        public List<ProtectRuleDefinition> Keywords {
            get { return this.keywords; }

            set { this.keywords = value; }
        }

        private List<ProtectRuleDefinition> patterns;

        /// <summary>
        /// Gets or sets Protect_Rule_Patterns
        /// </summary>
        /// <remarks>
        /// List of regex pattern definitions for this rule
        /// </remarks>
            [JsonProperty(PropertyName = "patterns")]
        public List<ProtectRuleDefinition> Patterns {
            get { return this.patterns; }

            set { this.patterns = value; }
        }
    }

    /// <summary>
    /// Carries only the mode. The remarks say the rule itself comes from the request path.
    /// </summary>
    public class ProtectRuleConfiguration {

        private string mode;

        /// <summary>
        /// Gets or sets Protect_Rule_Mode
        /// </summary>
        /// <remarks>
        /// The action mode to set on the rule. Can be `BLOCK`, `BLOCK_AT_PERIMETER`, `MONITOR`, `PROBE` or `OFF`. The rule provided by the path must also be provided with this
        /// </remarks>
            [JsonProperty(PropertyName = "mode")]
        public string Mode {
            get { return this.mode; }

            set { this.mode = value; }
        }
    }

    /// <summary>
    /// A single keyword or pattern entry. Every field is nullable and stays null when the JSON
    /// omits it.
    /// </summary>
    public class ProtectRuleDefinition {

        private string id;

        /// <summary>
        /// Gets or sets Protect_Rule_Id
        /// </summary>
        /// <remarks>
        /// The unique identifier associated with the keyword or pattern
        /// </remarks>
            [JsonProperty(PropertyName = "id")]
        public string Id {
            get { return this.id; }

            set { this.id = value; }
        }

        /// <summary>
        /// The backing field is named "value", so the setter must write this.value; dropping
        /// "this." would assign the parameter to itself.
        /// </summary>
        private string value;

        /// <summary>
        /// Gets or sets Protect_Rule_Value
        /// </summary>
        /// <remarks>
        /// The actual string used for keyword matching. Can also be a base64-encoded value for complex regex pattern definitions
        /// </remarks>
            [JsonProperty(PropertyName = "value")]
        public string Value {
            // Returned as received, with no base64 decoding done in this type.
            get { return this.value; }

            set { this.value = value; }
        }

        private Boolean? caseSensitive;

        /// <summary>
        /// Gets or sets Protect_Rule_Case_Sensitive
        /// </summary>
        /// <remarks>
        /// Determines whether the value for this definition is case-sensitive
        /// </remarks>
            [JsonProperty(PropertyName = "case_sensitive")]
        public Boolean? CaseSensitive {
            get { return this.caseSensitive; }

            set { this.caseSensitive = value; }
        }

        /// <summary>
        /// Nullable, so an omitted score stays distinct from a score of 0.
        /// </summary>
        private int? score;

        /// <summary>
        /// Gets or sets Protect_Rule_Match_Score
        /// </summary>
        /// <remarks>
        /// The numeric value used for determining whether the match pattern qualifies as a protect rule violation
        /// </remarks>
            [JsonProperty(PropertyName = "score")]
        public int? Score {
            get { return this.score; }

            set { this.score = value; }
        }
    }
}
