/*
 * Queue exclusion data contract that adds excluded queue names to the rule exclusion fields;
 * Equals, GetHashCode and ToString build on the RuleExclusion versions.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Queue exclusion for close door applications
    /// </summary>
    [DataContract]
    public class QueueExclusion : RuleExclusion
    {
        /// <summary>
        /// Names of the excluded queues
        /// </summary>
        [DataMember(Name = "queueNames")]
        public IList<string> QueueNames { get; set; }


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

            QueueExclusion that = (QueueExclusion)obj;

            // base.Equals compares Name, Modes, Rules and AssessmentRules before the queue list is
            // checked.
            return base.Equals(obj) && QueueNames.IsSameList(that.QueueNames);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            // A null or empty list prints as <NONE>, the same way base.ToString prints its lists.
            return base.ToString() + ", QueueNames: " + ((QueueNames != null && QueueNames.Count > 0) ? string.Join(", ", QueueNames) : "<NONE>");
        }
    }
}
