/*
 * Groups the masking options: two boolean switches and a list of DataMaskingRule entries, each
 * bound to its JSON key by DataMember.
 */
namespace DalteNo.TeamServerMessages.AppCreate
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using DalteNo.Utilities;

    [DataContract]
    public class DataMaskingSettings
    {
        [DataMember(Name = "mask_http_body")] public bool ShouldMaskHttpBody { get; set; }

        [DataMember(Name = "mask_attack_vector")] public bool ShouldMaskAttackVector { get; set; }

        [DataMember(Name = "rules")] public IList<DataMaskingRule> Rules { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            DataMaskingSettings other = (DataMaskingSettings)obj;
            // Instances are equal only when their runtime types match, both flags agree and
            // CollectionUtil.IsSameList accepts the two rule lists.
            return this.ShouldMaskHttpBody == other.ShouldMaskHttpBody &&
                   this.ShouldMaskAttackVector == other.ShouldMaskAttackVector &&
                   CollectionUtil.IsSameList(this.Rules, other.Rules);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
