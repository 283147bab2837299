/*
 * Top-level feature settings: the log level plus the inventory, assessment and protection groups.
 * Equality is structural, and it delegates to each group's own Equals.
 */
using System.Runtime.Serialization;
using DalteNo.TeamServerMessages.Protect;

namespace DalteNo.TeamServerMessages.ServerStartup
{
    [DataContract]
    public class Features
    {
        [DataMember(Name = "logLevel")]
        public TeamServerLogLevel LogLevel { get; set; }

        [DataMember(Name = "inventory")]
        public InventoryFeatures Inventory { get; set; }

        [DataMember(Name = "assessment")]
        public AssessFeatures Assess { get; set; }

        [DataMember(Name = "defend")]
        public ProtectFeatures Protect { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            var that = (Features) obj;

            // The static Equals treats two null groups as equal, so configurations that both lack
            // the same group still compare equal. The comparison stops at the first group that
            // differs.
            return Equals(Inventory, that.Inventory)
                   && LogLevel == that.LogLevel
                   && Equals(Assess, that.Assess)
                   && Equals(Protect, that.Protect);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
