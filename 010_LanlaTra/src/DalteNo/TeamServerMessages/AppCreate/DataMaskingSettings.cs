using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Settings that describe how sensitive data is masked
    /// </summary>
    [DataContract]
    public class DataMaskingSettings
    {
        /// <summary>
        /// When true, will not report on HTTP request/response body (payload)
        /// </summary>
        [DataMember(Name = "mask_http_body")]
        public bool ShouldMaskHttpBody { get; set; }

        /// <summary>
        /// When true, will mask attack vectors
        /// </summary>
        [DataMember(Name = "mask_attack_vector")]
        public bool ShouldMaskAttackVector { get; set; }

        /// <summary>
        /// A rule describes how to mask the data
        /// </summary>
        [DataMember(Name = "rules")]
        public IList<DataMaskingRule> Rules { get; set; }


        /// <summary>
        /// Settings are equal when both mask flags match and the rule lists compare the same
        /// through IsSameList.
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

            DataMaskingSettings that = (DataMaskingSettings)obj;

            // Each DataMaskingRule in the lists is compared by its own Equals, which checks name
            // and keywords.
            return ShouldMaskAttackVector == that.ShouldMaskAttackVector
                   && ShouldMaskHttpBody == that.ShouldMaskHttpBody
                   && Rules.IsSameList(that.Rules);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
