/*
 * One bot-block rule, made of a bot string plus case-sensitivity and start-anchor flags. Equals
 * treats two rules as equal when all three values match. ProtectFeatures passes its BotBlocks
 * lists to CollectionUtil.IsSameList.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Protect
{
    [DataContract]
    public class BotBlockDefinition
    {
        [DataMember(Name = "bot")]
        public string Bot { get; set; }

        [DataMember(Name = "caseSensitive")]
        public bool IsCaseSensitive { get; set; }

        [DataMember(Name = "startAnchor")]
        public bool IsStartAnchor { get; set; }

        /// <summary>
        /// Exact runtime types must match, so an instance of a derived type never equals a base
        /// instance. Bot uses ordinal string value comparison, so two rules whose Bot is null in
        /// both count as equal on that field.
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

            var objAsBotBlockDefinition = (BotBlockDefinition)obj;

            if (Bot != objAsBotBlockDefinition.Bot)
            {
                return false;
            }

            if (IsCaseSensitive != objAsBotBlockDefinition.IsCaseSensitive)
            {
                return false;
            }

            if (IsStartAnchor != objAsBotBlockDefinition.IsStartAnchor)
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
