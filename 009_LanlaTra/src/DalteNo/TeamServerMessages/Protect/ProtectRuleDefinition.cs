/*
 * Holds one named protect rule with its pattern and keyword searchers, mapped to JSON names and
 * protobuf field numbers. Equals compares two definitions by their content rather than by
 * identity.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using DalteNo.Utilities;

using Telrario.Services.Rest.Response;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Protect
{
    [DataContract, ProtoContract]
    public class ProtectRuleDefinition
    {
        [DataMember(Name = "name"), ProtoMember(1)]
        public string Name { get; set; }
        [DataMember(Name = "patterns"), ProtoMember(2)]
        public List<PatternSearcher> Patterns { get; set; }
        [DataMember(Name = "keywords"), ProtoMember(3)]
        public List<KeywordSearcher> Keywords { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            else if (ReferenceEquals(this, obj))
            {
                return true;
            }
            else
            {
                var o = (ProtectRuleDefinition)obj;

                // Name uses ordinal string equality, while both searcher lists are passed to
                // CollectionUtil.IsSameList, so whether two lists match follows that helper's
                // rules.
                return (Name == o.Name &&
                    CollectionUtil.IsSameList<PatternSearcher>(Patterns, o.Patterns) &&
                    CollectionUtil.IsSameList<KeywordSearcher>(Keywords, o.Keywords));
            }
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return base.GetHashCode();
            }
        }
    }
}
