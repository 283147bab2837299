/*
 * Names one protection rule and holds its pattern and keyword searchers; both lists are null until
 * assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages.Protect
{
    [DataContract]
    public class ProtectRuleDefinition
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "patterns")]
        public List<PatternSearcher> Patterns { get; set; }

        [DataMember(Name = "keywords")]
        public List<KeywordSearcher> Keywords { get; set; }

        /// <summary>
        /// Two rule definitions are equal when their runtime types and names match and
        /// CollectionUtil.IsSameList accepts both the Patterns lists and the Keywords lists. The
        /// name check runs first, so a name mismatch returns false without either list comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            ProtectRuleDefinition other = (ProtectRuleDefinition) obj;
            return Name == other.Name
                   && CollectionUtil.IsSameList(Patterns, other.Patterns)
                   && CollectionUtil.IsSameList(Keywords, other.Keywords);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
