/*
 * Describes one masking rule: an identifier and the keywords it applies to, serialized under tags
 * 1 and 2. Equals checks the exact runtime type, then the name, then the keyword lists.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;
using ProtoBuf;


namespace DalteNo.TeamServerMessages
{
    [ProtoContract]
    [DataContract]
    public class DataMaskingRule
    {
        private string name;
        private IList<string> keywords;

        /// <summary>
        /// Although the property is called Name, the wire key is id, so JSON payloads must carry
        /// the value under id for it to land here.
        /// </summary>
        [ProtoMember(1)]
        [DataMember(Name = "id")]
        public string Name
        {
            get => name;
            set => name = value;
        }

        [ProtoMember(2)]
        [DataMember(Name = "keywords")]
        public IList<string> Keywords
        {
            get => keywords;
            set => keywords = value;
        }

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

            DataMaskingRule dataMaskingRule = (DataMaskingRule) obj;

            // String != compares by value, and two null names count as the same.
            if (Name != dataMaskingRule.Name)
            {
                return false;
            }

            return CollectionUtil.IsSameList(Keywords, dataMaskingRule.Keywords);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
