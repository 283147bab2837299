/*
 * Carries the agent's feature settings under the serialized names logLevel, inventory, assessment
 * and defend, compares two settings objects field by field, and reports which configuration keys
 * differ. The key check handles the log level itself, then passes the same list to each
 * sub-setting so it adds its own keys.
 */
#pragma warning disable CS1591
using DalteNo.TeamServerMessages.Protect;
using System.Runtime.Serialization;

#pragma warning disable IDE1006 // Naming Styles

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class Features
    {
        [DataMember(Name = "logLevel")]
        public LogLevel LogLevel { get; set; }

        [DataMember(Name = "inventory")]
        public InventoryFeatures Inventory { get; set; }

        [DataMember(Name = "assessment")]
        public AssessFeatures Assess { get; set; }

        [DataMember(Name = "defend")]
        public ProtectFeatures Protect { get; set; }

        public override bool Equals(object obj)
        {
            // An exact type match is required, so a derived type never equals a base instance, and
            // the cast below cannot fail.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            Features other = (Features)obj;
            // Sub-settings go through object.Equals, so two nulls match and each sub-setting's own
            // Equals is used otherwise.
            return LogLevel == other.LogLevel &&
                object.Equals(Inventory, other.Inventory) &&
                object.Equals(Assess, other.Assess) &&
                object.Equals(Protect, other.Protect);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Keys are appended to the caller's list without clearing it; featureConfig and this
        /// object's three sub-settings are dereferenced directly, so none may be null.
        /// </summary>
        public void IdentifyChangedKeys(Features featureConfig, System.Collections.Generic.List<string> changedKeys)
        {
            if (LogLevel != featureConfig.LogLevel)
            {
                changedKeys.Add("agent.logger.level");
            }
            Inventory.IdentifyChangedKeys(featureConfig.Inventory, changedKeys);
            Assess.IdentifyChangedKeys(featureConfig.Assess, changedKeys);
            Protect.IdentifyChangedKeys(featureConfig.Protect, changedKeys);
        }
    }
}
