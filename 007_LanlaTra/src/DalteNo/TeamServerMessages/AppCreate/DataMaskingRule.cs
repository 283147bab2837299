/*
 * Holds one data-masking rule: an identifier serialized under "id" but exposed as Name, plus a
 * keyword list. Equals requires the same runtime type, an ordinal match on Name through
 * string.Equals, and keyword lists that CollectionUtil.IsSameList treats as equal.
 */
namespace DalteNo.TeamServerMessages.AppCreate
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using DalteNo.Utilities;

    [DataContract]
    public class DataMaskingRule
    {
        [DataMember(Name = "id")] public string Name { get; set; }

        [DataMember(Name = "keywords")] public IList<string> Keywords { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            DataMaskingRule other = (DataMaskingRule)obj;
            return string.Equals(Name, other.Name) &&
                   CollectionUtil.IsSameList(Keywords, other.Keywords);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
