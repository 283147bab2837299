/*
 * Carries assessment settings as a data contract keyed by the JSON names on each member, and two
 * instances are judged equal by their disabled-rule lists alone.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class AppAssessSettings
    {
        [DataMember(Name = "controls")]
        public List<string> Controls { get; set; }

        [DataMember(Name = "usedControls")]
        public List<string> UsedControls { get; set; }

        [DataMember(Name = "disabledRules")]
        public List<string> DisabledRules { get; set; }

        /// <summary>
        /// Session ID used to endorse sensor reports like <see cref="SecurityFrameworkReport"/>.
        /// </summary>
        [DataMember(Name = "session_id")]
        public string EndorsedSessionId { get; set; }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            // The exact-type test rejects instances of derived classes before the reference check
            // runs.
            if (obj is null || this.GetType() != obj.GetType())
            {
                return false;
            }

            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            var test = (AppAssessSettings)obj;
            // Controls, UsedControls and EndorsedSessionId take no part here, so two settings
            // objects that differ only in those members compare equal.
            return CollectionUtil.IsSameList(DisabledRules, test.DisabledRules);
        }

        public override int GetHashCode() => base.GetHashCode();
    }
}
