using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;
using ProtoBuf;


namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Assessment defaults for the application. Equality looks only at DisabledRules, so two
    /// instances differing only in controls, used controls or endorsed session still compare equal.
    /// </summary>
    [ProtoContract]
    [DataContract]
    public class AppAssessSettings
    {
        private List<string> controls;
        private List<string> usedControls;
        private List<string> disabledRules;

        // An application may have one session endorsed, designating
        // it as the "known good user"
        private string endorsedSessionId;

        // A list of controls that are either active or available (if used)
        [ProtoMember(1)]
        [DataMember (Name = "controls")]
        public List<string> Controls
        {
            get { return controls; }
            set { controls = value; }
        }

        // A list of controls that are known to have been used by an application
        [ProtoMember (2)]
        [DataMember (Name = "usedControls")]
        public List<string> UsedControls
        {
            get { return usedControls; }
            set { usedControls = value; }
        }

        // List of control names that are disabled for testing
        [ProtoMember(3)]
        [DataMember (Name = "disabledRules")]
        public List<string> DisabledRules
        {
            get { return disabledRules; }
            set { disabledRules = value; }
        }

        /// <summary>
        /// Mapped from "session_id" in JSON, not from the property name. Not part of equality.
        /// </summary>
        [ProtoMember(4)]
        [DataMember(Name = "session_id")]
        public string EndorsedSessionId
        {
            get => endorsedSessionId;
            set => endorsedSessionId = value;
        }

        public override bool Equals(object obj)
        {
            // The null and exact-type check comes before the reference check, so a derived type
            // never equals a base instance.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            AppAssessSettings other = (AppAssessSettings) obj;
            // The list comparison is delegated to CollectionUtil.IsSameList; its null and ordering
            // rules apply to DisabledRules.
            return CollectionUtil.IsSameList(DisabledRules, other.DisabledRules);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
