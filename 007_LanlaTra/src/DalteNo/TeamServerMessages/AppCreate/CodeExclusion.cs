/*
 * Extends RuleExclusion with a deny list of strings, adding it to equality after the base checks
 * and appending it to the base text form.
 */
using System.Runtime.Serialization;

using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages.AppCreate
{
    [DataContract]
    public class CodeExclusion : RuleExclusion
    {
        /// <summary>
        /// The JSON key stays "blacklist" while the property is named Denylist, so renaming the
        /// property leaves the wire key unchanged, but editing Name changes it.
        /// </summary>
        [DataMember(Name = "blacklist")]
        public System.Collections.Generic.IList<string> Denylist { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means a CodeExclusion never equals another RuleExclusion type
            // with the same fields.
            if (GetType() != obj.GetType()) return false;
            CodeExclusion other = (CodeExclusion)obj;
            return base.Equals(obj) &&
                   CollectionUtil.IsSameList(Denylist, other.Denylist);
        }

        /// <summary>
        /// The hash comes from RuleExclusion and depends only on Name, which equal instances share.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return base.ToString() +
                   ", MatchStrategy: " +
                   "Denylist: " + (Denylist != null && Denylist.Count > 0
                                       ? string.Join(", ", Denylist)
                                       : "<NONE>");
        }
    }
}
