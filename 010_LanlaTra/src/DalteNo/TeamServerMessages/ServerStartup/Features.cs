/*
 * Top-level feature tree of log level, inventory, assessment and protect settings, with value
 * equality that reaches into each branch.
 */
using System.Runtime.Serialization;
using DalteNo.TeamServerMessages.Protect;


namespace DalteNo.TeamServerMessages.ServerStartup {
    [DataContract]
    public class Features {
        [DataMember(Name = "logLevel")]
        public TeamServerLogLevel LogLevel { get; set; }

        [DataMember(Name = "inventory")]
        public InventoryFeatures Inventory { get; set; }

        [DataMember(Name = "assessment")]
        public AssessFeatures Assess { get; set; }

        [DataMember(Name = "defend")]
        public ProtectFeatures Protect { get; set; }

        /// <summary>
        /// Compares LogLevel directly, then each branch with static object.Equals, so two missing
        /// branches match and one missing branch fails, while present branches use their own Equals
        /// overrides, such as those in InventoryFeatures and AssessFeatures.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            var fts = (Features)obj;
            return LogLevel == fts.LogLevel
                && Equals(Inventory, fts.Inventory)
                && Equals(Assess, fts.Assess)
                && Equals(Protect, fts.Protect);
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }
    }
}
