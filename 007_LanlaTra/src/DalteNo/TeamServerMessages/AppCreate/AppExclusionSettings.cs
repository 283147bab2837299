/*
 * Holds the URL, input, code and queue exclusion lists from the application settings, each read
 * from its own JSON key. Two instances are equal only when all four lists match under
 * CollectionUtil.IsSameList; they are checked in order and stop at the first mismatch.
 */
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Serialization object to handle exclusion settings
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

        /// <summary>
        /// Unlike the other three keys, which end in Exceptions, this key is queueExclusions.
        /// </summary>
        [DataMember(Name = "queueExclusions")]
        public IList<QueueExclusion> QueueExclusions { get; set; }

        public override bool Equals(object obj)
        {
            // Null, or any object whose exact runtime type differs, returns false before identity
            // is tested.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            AppExclusionSettings exclusions = ((AppExclusionSettings)obj);

            return CollectionUtil.IsSameList(UrlExclusions, exclusions.UrlExclusions)
                && CollectionUtil.IsSameList(InputExclusions, exclusions.InputExclusions)
                && CollectionUtil.IsSameList(CodeExclusions, exclusions.CodeExclusions)
                && CollectionUtil.IsSameList(QueueExclusions, exclusions.QueueExclusions);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
