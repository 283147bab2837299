/*
 * Describes one named protection rule as a name plus lists of pattern and keyword searchers,
 * readable both as protobuf and as JSON. Equality compares the name and hands both lists to
 * CollectionUtil.IsSameList.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    [ProtoContract]
    [DataContract]
    public class ProtectRuleDefinition
    {
        /// <summary>
        /// The numbers 1 to 3 are the protobuf field tags, so changing one breaks reading data
        /// already written with the old tag.
        /// </summary>
        [ProtoMember(1)]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [ProtoMember(2)]
        [DataMember(Name = "patterns")]
        public List<PatternSearcher> Patterns { get; set; }

        [ProtoMember(3)]
        [DataMember(Name = "keywords")]
        public List<KeywordSearcher> Keywords { get; set; }


        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            ProtectRuleDefinition other = (ProtectRuleDefinition)obj;

            // The name is compared with the string operator, so two null names count as equal.
            bool result =
                Name == other.Name &&
                DalteNo.Utilities.CollectionUtil.IsSameList(Patterns, other.Patterns) &&
                DalteNo.Utilities.CollectionUtil.IsSameList(Keywords, other.Keywords);

            return result;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
