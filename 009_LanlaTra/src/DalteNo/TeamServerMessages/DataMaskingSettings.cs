/*
 * Holds the masking policy: a flag for masking HTTP bodies and a list of DataMaskingRule entries.
 * These are serialized under tags 1 and 2 and the keys mask_http_body and rules. Equals checks the
 * runtime type, then the flag, then the rule lists.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;
using ProtoBuf;


namespace DalteNo.TeamServerMessages
{
    [ProtoContract]
    [DataContract]
    public class DataMaskingSettings
    {
        private bool shouldMaskHttpBody;
        private IList<DataMaskingRule> rules;


        [ProtoMember(1)]
        [DataMember(Name = "mask_http_body")]
        public bool ShouldMaskHttpBody
        {
            get => shouldMaskHttpBody;
            set => shouldMaskHttpBody = value;
        }

        [ProtoMember(2)]
        [DataMember(Name = "rules")]
        public IList<DataMaskingRule> Rules
        {
            get => rules;
            set => rules = value;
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

            DataMaskingSettings sanitizerSettings = (DataMaskingSettings) obj;

            // The flag check runs first. For example, true against false returns false before the
            // rule lists are compared at all.
            if (ShouldMaskHttpBody != sanitizerSettings.ShouldMaskHttpBody)
            {
                return false;
            }

            // Each DataMaskingRule defines Equals over its id and its keywords.
            return CollectionUtil.IsSameList(Rules, sanitizerSettings.Rules);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
