/*
 * Carries virtual patches and protection rules under their JSON names, and treats two instances as
 * equal when both lists match through CollectionUtil.IsSameList.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Represents global & virtual patch configuration for the app.
    /// </summary>
    [DataContract]
    public class AppProtectSettings
    {
        [DataMember(Name = "virtualPatches")]
        public IList<VirtualPatch> VirtualPatches { get; set; }

        [DataMember(Name = "protectionRules")]
        public IList<ProtectionRule> ProtectionRules { get; set; }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            // A null argument or a different runtime type returns false before any list is
            // examined.
            if (obj is null || this.GetType() != obj.GetType())
            {
                return false;
            }

            // Because obj is typed as object, == resolves to reference comparison here, a shortcut
            // taken only after the type check has passed.
            if (obj == this)
            {
                return true;
            }

            var test = (AppProtectSettings)obj;
            return CollectionUtil.IsSameList(VirtualPatches, test.VirtualPatches)
                && CollectionUtil.IsSameList(ProtectionRules, test.ProtectionRules);
        }

        /// <inheritdoc/>
        public override int GetHashCode() => base.GetHashCode();
    }
}
