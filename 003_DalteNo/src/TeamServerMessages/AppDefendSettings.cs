/*
 * Holds an application's virtual patches and protection rules. They map to protobuf fields 1 and 2
 * and to the data-contract names virtualPatches and protectionRules.
 */
using DalteNo.TeamServerMessages.AppCreate;
namespace DalteNo.TeamServerMessages
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using DalteNo.Utilities;

    using ProtoBuf;

    [ProtoContract]
    [DataContract]
    public class AppDefendSettings
    {
        [ProtoMember(1)]
        [DataMember(Name = "virtualPatches")]
        public IList<VirtualPatch> VirtualPatches { get; set; }

        [ProtoMember(2)]
        [DataMember(Name = "protectionRules")]
        public IList<ProtectionRule> ProtectionRules { get; set; }

        /// <summary>
        /// Returns false unless the runtime types match exactly, and returns true early on a
        /// reference match. Otherwise both lists are compared with CollectionUtil.IsSameList.
        /// </summary>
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

            var other = (AppDefendSettings)obj;

            return
                CollectionUtil.IsSameList(this.VirtualPatches, other.VirtualPatches)
                && CollectionUtil.IsSameList(this.ProtectionRules, other.ProtectionRules);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
