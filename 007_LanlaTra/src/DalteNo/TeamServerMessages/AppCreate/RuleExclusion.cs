/*
 * Base data contract for exclusions: a name plus lists of modes, protect rules and assess rules.
 * CodeExclusion, QueueExclusion and UrlExclusion call base.Equals and base.ToString, then add
 * their own fields, and keep this Name-only hash.
 */
using System.Runtime.Serialization;

using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages.AppCreate
{
    [DataContract]
    public class RuleExclusion
    {
        [DataMember(Name = "name")] public string Name { get; set; }

        [DataMember(Name = "modes")] public System.Collections.Generic.IList<string> Modes { get; set; }

        [DataMember(Name = "rules")] public System.Collections.Generic.IList<string> Rules { get; set; }

        [DataMember(Name = "assessmentRules")]
        public System.Collections.Generic.IList<string> AssessmentRules { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Comparing runtime types keeps equality symmetric across subclasses, so a
            // RuleExclusion never equals a UrlExclusion even when the shared fields match.
            if (GetType() != obj.GetType()) return false;
            RuleExclusion other = (RuleExclusion)obj;
            return Name == other.Name &&
                   CollectionUtil.IsSameList(Modes, other.Modes) &&
                   CollectionUtil.IsSameList(Rules, other.Rules) &&
                   CollectionUtil.IsSameList(AssessmentRules, other.AssessmentRules);
        }

        public override int GetHashCode()
        {
            // Hashing Name alone stays consistent with Equals, because equal instances have equal
            // names; a null Name hashes to 0.
            return Name != null ? Name.GetHashCode() : 0;
        }

        public override string ToString()
        {
            // Each list is printed comma-joined, or as <NONE> when it is null or empty. For
            // example, Name "a" with Modes x and y gives: Name: "a", Modes: x, y, Protect Rules:
            // <NONE>, Assess Rules: <NONE>.
            return "Name: \"" + Name + "\", Modes: " +
                   (Modes != null && Modes.Count > 0 ? string.Join(", ", Modes) : "<NONE>") +
                   ", Protect Rules: " +
                   (Rules != null && Rules.Count > 0 ? string.Join(", ", Rules) : "<NONE>") +
                   ", Assess Rules: " +
                   (AssessmentRules != null && AssessmentRules.Count > 0
                        ? string.Join(", ", AssessmentRules)
                        : "<NONE>");
        }
    }
}
