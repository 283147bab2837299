/*
 * Holds three lists of exclusions (URL, input and code), serialized under tags 1 to 3 and the keys
 * urlExceptions, inputExceptions and codeExceptions. Equals treats two instances as equal when all
 * three list pairs pass CollectionUtil.IsSameList. How elements are compared rests on that helper
 * and on the element types.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;
using ProtoBuf;


namespace DalteNo.TeamServerMessages
{
    [ProtoContract]
    [DataContract]
    public class AppExclusionSettings
    {
        private IList<UrlExclusion> urlExclusions;
        private IList<InputExclusion> inputExclusions;
        private IList<CodeExclusion> codeExclusions;

        // A list of URLs to be excluded from testing.
        [ProtoMember(1)]
        [DataMember (Name = "urlExceptions")]
        public IList<UrlExclusion> UrlExclusions
        {
            get { return urlExclusions; }
            set { urlExclusions = value; }
        }

        // A list of input values (As regex expressions) to be excluded from testing.
        [ProtoMember(2)]
        [DataMember (Name = "inputExceptions")]
        public IList<InputExclusion> InputExclusions
        {
            get { return inputExclusions; }
            set { inputExclusions = value; }
        }

        // A list of code exclusions to be excluded from testing.
        [ProtoMember(3)]
        [DataMember(Name = "codeExceptions")]
        public IList<CodeExclusion> CodeExclusions
        {
            get { return codeExclusions; }
            set { codeExclusions = value; }
        }

        public override bool Equals(object obj)
        {
            // This needs an exact runtime type match, so a subclass instance is never equal to a
            // base instance, even when the lists are identical.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            AppExclusionSettings other = (AppExclusionSettings) obj;
            // The && chain stops at the first list pair that differs. For example, matching URL
            // lists but differing input lists return false without comparing code exclusions.
            return CollectionUtil.IsSameList(UrlExclusions, other.UrlExclusions)
                   && CollectionUtil.IsSameList(InputExclusions, other.InputExclusions)
                   && CollectionUtil.IsSameList(CodeExclusions, other.CodeExclusions);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
