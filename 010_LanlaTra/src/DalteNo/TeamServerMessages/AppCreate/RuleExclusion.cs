using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Base exclusion naming the modes and the protection and assessment rules it turns off; URL,
    /// input and queue exclusions extend it.
    /// </summary>
    [DataContract]
    public class RuleExclusion
    {
        /// <summary>
        /// The name of rule
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Which protection mode does this rule apply to 
        /// </summary>
        [DataMember(Name = "modes")]
        public IList<string> Modes { get; set; }

        /// <summary>
        /// Which protection rules should be left out of defending this application
        /// </summary>
        [DataMember(Name = "rules")]
        public IList<string> Rules { get; set; }

        /// <summary>
        /// Which assessment rules should be left out of defending this application 
        /// </summary>
        [DataMember(Name = "assessmentRules")]
        public IList<string> AssessmentRules { get; set; }

        /// <summary>
        /// Derived exclusions call this first, so name, modes and both rule lists always take part
        /// in their equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            // The exact type check makes a UrlExclusion never equal a plain RuleExclusion, even
            // when the shared fields match.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            if (obj == this)
            {
                return true;
            }

            RuleExclusion that = (RuleExclusion)obj;

            return Name == that.Name
                   && Modes.IsSameList(that.Modes)
                   && Rules.IsSameList(that.Rules)
                   && AssessmentRules.IsSameList(that.AssessmentRules);
        }

        public override int GetHashCode()
        {
            return Name != null ? Name.GetHashCode() : 0;
        }

        public override string ToString()
        {
            // Each null or empty list prints as "<NONE>"; for example, Name "a" with no lists
            // gives Name: "a", Modes: <NONE>, Protect Rules: <NONE>, Assess Rules: <NONE>.
            return "Name: \"" + Name + "\", Modes: " + ((Modes != null && Modes.Count > 0) ? string.Join(", ", Modes) : "<NONE>") + ", Protect Rules: " + ((Rules != null && Rules.Count > 0) ? string.Join(", ", Rules) : "<NONE>")
                   + ", Assess Rules: " + ((AssessmentRules != null && AssessmentRules.Count > 0) ? string.Join(", ", AssessmentRules) : "<NONE>");
        }
    }
}
