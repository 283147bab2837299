/*
 * Carries an application's virtual patches and protection rules as two lists, tagged 1 and 2 for
 * protobuf-net and keyed virtualPatches and protectionRules for DataContract. Equals requires the
 * same runtime type, then requires both list pairs to pass CollectionUtil.IsSameList.
 */
using ProtoBuf;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;


namespace DalteNo.TeamServerMessages
{
    [ProtoContract]
    [DataContract]
    public class AppProtectSettings
    {
        private IList<VirtualPatch> virtualPatches;
        private IList<ProtectionRule> protectionRules;

        // A list of Virtual Patches defined on this application
        [ProtoMember(1)]
        [DataMember(Name = "virtualPatches")]
        public IList<VirtualPatch> VirtualPatches
        {
            get { return virtualPatches; }
            set { virtualPatches = value; }
        }

        // A list of protection rules defined on this application
        [ProtoMember(2)]
        [DataMember(Name = "protectionRules")]
        public IList<ProtectionRule> ProtectionRules
        {
            get { return protectionRules; }
            set { protectionRules = value; }
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            AppProtectSettings other = (AppProtectSettings) obj;
            // VirtualPatch defines its own Equals over name, uuid and its three condition lists,
            // and its hash uses only name and uuid.
            return CollectionUtil.IsSameList(VirtualPatches, other.VirtualPatches)
                   && CollectionUtil.IsSameList(ProtectionRules, other.ProtectionRules);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
