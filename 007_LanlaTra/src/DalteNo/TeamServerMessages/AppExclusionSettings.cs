/*
 * Holds the URL, input and code exclusion lists received under the JSON names on each member, and
 * treats two instances as equal when all three lists match pairwise through
 * CollectionUtil.IsSameList.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Represents exclusions (suppressions) added to the assess agent.
    /// </summary>
    [DataContract]
    public class AppExclusionSettings
    {
        [DataMember(Name = "urlExceptions")]
        public IList<UrlExclusion> UrlExclusions { get; set; }

        [DataMember(Name = "inputExceptions")]
        public IList<InputExclusion> InputExclusions { get; set; }

        [DataMember(Name = "codeExceptions")]
        public IList<CodeExclusion> CodeExclusions { get; set; }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            // An exact type match is required, so an instance of a derived class never equals a
            // base instance, even when the lists are the same.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            var test = (AppExclusionSettings)obj;
            // The && chain stops at the first list pair that differs, so the later lists are not
            // compared.
            return CollectionUtil.IsSameList(UrlExclusions, test.UrlExclusions)
                && CollectionUtil.IsSameList(InputExclusions, test.InputExclusions)
                && CollectionUtil.IsSameList(CodeExclusions, test.CodeExclusions);
        }

        /// <inheritdoc/>
        public override int GetHashCode() => base.GetHashCode();
    }
}
