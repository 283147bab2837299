/*
 * Extends RuleExclusion with queue names, adding them to equality after the base checks and
 * appending them to the base text.
 */
namespace DalteNo.TeamServerMessages.AppCreate
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using DalteNo.Utilities;

    [DataContract]
    public class QueueExclusion : RuleExclusion
    {
        [DataMember(Name = "queueNames")] public IList<string> QueueNames { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check keeps a QueueExclusion from equaling a RuleExclusion or another
            // subtype that has the same base fields.
            if (GetType() != obj.GetType()) return false;
            QueueExclusion other = (QueueExclusion)obj;
            return base.Equals(obj) &&
                   CollectionUtil.IsSameList(QueueNames, other.QueueNames);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return base.ToString() +
                   ", QueueNames: " +
                   (QueueNames != null && QueueNames.Count > 0 ? string.Join(", ", QueueNames) : "<NONE>");
        }
    }
}
