/*
 * Carries the assessment part of the settings TeamServer returns for a new application, mapped
 * from JSON by the DataContract member names. Two instances count as equal when their
 * DisabledRules lists match, whatever their controls or session id.
 */
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Serialization object to handle assess settings received when creating a new application
    /// </summary>
    [DataContract]
    public class AppAssessSettings
    {
        [DataMember(Name = "controls")]
        public List<string> Controls { get; set; }

        [DataMember(Name = "usedControls")]
        public List<string> UsedControls { get; set; }

        [DataMember(Name = "disabledRules")]
        public List<string> DisabledRules { get; set; }

        [DataMember(Name = "session_id")]
        public string EndorsedSessionId { get; set; }

        public override bool Equals(object obj)
        {
            // The exact runtime type is checked before identity, so null or an instance of a
            // derived type returns false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            return CollectionUtil.IsSameList(DisabledRules, ((AppAssessSettings)obj).DisabledRules);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
