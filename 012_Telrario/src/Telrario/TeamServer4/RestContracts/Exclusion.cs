/*
 * Defines the base exclusion contract for JSON exchange: a name plus lists of modes, assess rules
 * and protect rules, each mapped to a snake_case key. InputExclusion derives from it and adds a
 * type string, and CodeExclusion also derives from Exclusion, so any field added here appears in
 * the JSON of both subclasses.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Telrario.TeamServer4.RestContracts;
using Telrario.TeamServer4;

namespace Telrario.TeamServer4.RestContracts {
    public class Exclusion {

        private string name;

        /// <summary>
        /// Gets or sets Exclusion_Name
        /// </summary>
            [JsonProperty(PropertyName = "name")]
        public string Name {
            get { return this.name; }

            set { this.name = value; }
        }

        /// <summary>
        /// Each list starts null, so callers must check before adding items, and a null list and an
        /// empty list serialize differently.
        /// </summary>
        private List<string> modes;

        /// <summary>
        /// Gets or sets Exclusion_Modes
        /// </summary>
            [JsonProperty(PropertyName = "modes")]
        public List<string> Modes {
            get { return this.modes; }

            set { this.modes = value; }
        }

        private List<string> assessRules;

        /// <summary>
        /// Gets or sets Exclusion_Assess_Rules
        /// </summary>
            [JsonProperty(PropertyName = "assess_rules")]
        public List<string> AssessRules {
            get { return this.assessRules; }

            set { this.assessRules = value; }
        }

        private List<string> protectRules;

        /// <summary>
        /// Gets or sets Exclusion_Protect_Rules
        /// </summary>
            [JsonProperty(PropertyName = "protect_rules")]
        public List<string> ProtectRules {
            get { return this.protectRules; }

            set { this.protectRules = value; }
        }
    }

    /// <summary>
    /// Serializes the inherited keys together with its own "type" key.
    /// </summary>
    public class InputExclusion : Exclusion {

        private string type;

        /// <summary>
        /// Gets or sets Input_Exclusion_Type
        /// </summary>
            [JsonProperty(PropertyName = "type")]
        public string Type {
            get { return this.type; }

            set { this.type = value; }
        }
    }
}
