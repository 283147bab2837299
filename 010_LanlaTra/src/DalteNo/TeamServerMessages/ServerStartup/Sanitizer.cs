using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup {
    /// <summary>
    /// A class that represents a Sanitizer received from the Team Server
    /// </summary>
    [DataContract]
    public class Sanitizer {

        /// <summary>
        /// Java name of sanitizing method
        /// </summary>
        [DataMember(Name = "api")]
        public string Api { get; set; }

        /// <summary>
        /// Collection of vulnerability rulenames
        /// </summary>
        [DataMember(Name = "rules")]
        public List<String> Rules { get; set; }

        /// <summary>
        /// Identity is Api alone; two sanitizers with the same Api but different Rules count as
        /// equal.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            var fts = (Sanitizer)obj;
            return Api == fts.Api;
        }

        /// <summary>
        /// A null Api hashes to 0, consistent with two null Apis being equal.
        /// </summary>
        public override int GetHashCode() {
            return Api?.GetHashCode() ?? 0;
        }
    }
}
