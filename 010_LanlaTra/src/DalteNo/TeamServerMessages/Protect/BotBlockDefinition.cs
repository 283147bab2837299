/*
 * Describes one bot to block by a name string, with flags for case sensitivity and start
 * anchoring.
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
        /// Two definitions are equal only when they have the same runtime type and Bot,
        /// IsCaseSensitive and IsStartAnchor all match; Bot is compared by value with ==.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check keeps a subclass instance from comparing equal to a base
            // instance with the same values.
            if (GetType() != obj.GetType()) return false;
            BotBlockDefinition other = (BotBlockDefinition) obj;
            return Bot == other.Bot 
                   && IsCaseSensitive == other.IsCaseSensitive
                   && IsStartAnchor == other.IsStartAnchor;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
