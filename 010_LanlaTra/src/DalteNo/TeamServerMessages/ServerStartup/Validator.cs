using DalteNo.Utilities;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup {
    /// <summary>
    /// A class that represents a Validator received from the Team Server
    /// </summary>
    [DataContract]
    public class Validator {
        /// <summary>
        /// Java name of validating method
        /// </summary>
        [DataMember(Name = "api")]
        public string Api { get; set; }

        /// <summary>
        /// Collection of vulnerability rulenames
        /// </summary>
        [DataMember(Name = "rules")]
        public System.Collections.Generic.List<string> Rules { get; set; }

        /// <summary>
        /// Identity is Api alone, so Rules does not affect equality.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            var fts = (Validator)obj;
            return Api == fts.Api;
        }

        /// <summary>
        /// A null Api hashes to 0.
        /// </summary>
        public override int GetHashCode() {
            return Api?.GetHashCode() ?? 0;
        }

        /// <summary>
        /// Typed overload; other must not be null or this throws.
        /// </summary>
        protected bool Equals(Validator other) {
            return Api == other.Api;
        }
    }
}
