/*
 * Holds the virtual patch and protection rule lists of the application's protect settings, read
 * from JSON. Equality needs both lists to match under CollectionUtil.IsSameList, and the rule
 * lists are compared only when the patch lists match.
 */
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Serialization object to protect settings
    /// </summary>
    [DataContract]
    public class AppProtectSettings
    {
        [DataMember(Name = "virtualPatches")]
        public IList<VirtualPatch> VirtualPatches { get; set; }

        [DataMember(Name = "protectionRules")]
        public IList<ProtectionRule> ProtectionRules { get; set; }

        public override bool Equals(object obj)
        {
            // A null argument or one of a derived type fails this exact type check and returns
            // false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            AppProtectSettings other = (AppProtectSettings)obj;

            return CollectionUtil.IsSameList(VirtualPatches, other.VirtualPatches) 
                && CollectionUtil.IsSameList(ProtectionRules, other.ProtectionRules);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
