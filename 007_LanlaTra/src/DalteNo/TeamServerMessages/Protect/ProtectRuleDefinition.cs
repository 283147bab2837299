/*
 * A named protection rule holding its pattern and keyword searchers. Equals treats two definitions
 * as equal when the names match and CollectionUtil.IsSameList accepts both the Patterns and the
 * Keywords lists. ProtectFeatures compares its RuleDefinitions lists with the same helper.
 */
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Protect
{
    [DataContract]
    public class ProtectRuleDefinition
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Patterns and Keywords have no initializer, so both are null until assigned.
        /// </summary>
        [DataMember(Name = "patterns")]
        public List<PatternSearcher> Patterns { get; set; }

        [DataMember(Name = "keywords")]
        public List<KeywordSearcher> Keywords { get; set; }

        /// <summary>
        /// Name is compared before the lists, so definitions with different names return false
        /// without Patterns or Keywords being compared. Name uses ordinal string comparison, with
        /// null equal to null.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // If passed parameter is the same as this object
            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            var objAsProtectRuleDefinition = (ProtectRuleDefinition)obj;

            if (Name != objAsProtectRuleDefinition.Name)
            {
                return false;
            }

            if (!CollectionUtil.IsSameList(Patterns, objAsProtectRuleDefinition.Patterns))
            {
                return false;
            }

            if (!CollectionUtil.IsSameList(Keywords, objAsProtectRuleDefinition.Keywords))
            {
                return false;
            }

            return true;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
