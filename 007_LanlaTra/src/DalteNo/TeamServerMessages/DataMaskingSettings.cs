/*
 * Holds two masking switches and a list of DataMaskingRule entries, and compares instances by both
 * flags plus the rule lists through CollectionUtil.IsSameList.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Represents the sensitive data masking configuration for the app.
    /// </summary>
    [DataContract]
    public class DataMaskingSettings
    {
        /// <summary>
        /// When the JSON member is missing, this stays false, the default for bool.
        /// </summary>
        [DataMember(Name = "mask_http_body")]
        public bool ShouldMaskHttpBody { get; set; }

        [DataMember(Name = "mask_attack_vector")]
        public bool ShouldMaskAttackVector { get; set; }

        [DataMember(Name = "rules")]
        public IList<DataMaskingRule> Rules { get; set; }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (obj is null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            var test = (DataMaskingSettings)obj;
            // The bool comparisons run before the list comparison, so a flag mismatch returns
            // false without walking the rules.
            return ShouldMaskAttackVector == test.ShouldMaskAttackVector
                && ShouldMaskHttpBody == test.ShouldMaskHttpBody
                && CollectionUtil.IsSameList(Rules, test.Rules);
        }

        /// <inheritdoc/>
        public override int GetHashCode() => base.GetHashCode();
    }
}
