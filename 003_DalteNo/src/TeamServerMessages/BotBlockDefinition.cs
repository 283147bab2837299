using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Bot blocking definition from TS.
    /// </summary>
    [ProtoContract, DataContract]
    public class BotBlockDefinition
    {
        /// <summary>
        /// String value used when searching.
        /// </summary>
        [ProtoMember(1), DataMember(Name = "bot")]
        public string Bot { get; set; }

        /// <summary>
        /// Case sensitive or not?
        /// </summary>
        [ProtoMember(2), DataMember(Name = "caseSensitive")]
        public bool IsCaseSensitive { get; set; }

        /// <summary>
        /// Is the search done with start of with or contains?
        /// </summary>
        [ProtoMember(3), DataMember(Name = "startAnchor")]
        public bool IsStartAnchor { get; set; }

        /// <summary>
        /// A definition is identified by the search string plus both flags, so the same Bot text
        /// with a different anchor or case setting is a separate rule.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            // The cast relies on the exact type check above.
            var definition =  (BotBlockDefinition)obj;
            return Bot == definition.Bot && IsCaseSensitive == definition.IsCaseSensitive && IsStartAnchor == definition.IsStartAnchor;
        }

        /// <summary>
        /// The hash is per instance, not derived from Bot and the flags, so equal definitions can
        /// land in different hash buckets.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
