/*
 * Describes a set of criteria that a tagged value can be checked against: required and disallowed
 * tag arrays, several flags and a regex. The two methods each test a caller-supplied tag set, one
 * for any disallowed tag and one for every required tag.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Policy.Dataflow;

namespace LanlaTra.Instrumentation.Policy.DataFlow
{
    /// <summary>
    /// Matches based on RequiredTags attached and not RequiredTraceAttributes, which are on the trace.
    /// </summary>
    public class ObjectPattern
    {
        public int ParameterIndex { get; set; }
        public EventTag[] RequiredTags { get; set; } = new EventTag[] { };
        public EventTag[] DisallowedTags { get; set; } = new EventTag[] { };
        public bool RequiresTracked { get; set; }
        public bool StartsWithTaint { get; set; }
        public bool RequiresTaintBeforeQs { get; set; }
        public Regex GoodValueRegex { get; set; }

        /// <summary>
        /// Returns true on the first disallowed tag found in the set, so an empty DisallowedTags
        /// array never matches.
        /// </summary>
        public bool MatchesAnyDisallowedTags(HashSet<EventTag> tags)
        {
            for (var i = 0; i < DisallowedTags.Length; ++i)
            {
                if (tags.Contains(DisallowedTags[i]))
                {
                    return true;
                }
            }

            return false;
        }

        public bool MatchesAllRequiredTags(HashSet<EventTag> tags, bool requiresTracked)
        {
            // Uses the requiresTracked argument, not the property. Example: empty tags with no
            // required tags and requiresTracked false passes, but returns false once
            // requiresTracked is true.
            if (tags.Count == 0 && (RequiredTags.Length > 0 || requiresTracked))
            {
                return false;
            }

            for (var i = 0; null != RequiredTags && i < RequiredTags.Length; ++i)
            {
                if (!tags.Contains(RequiredTags[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
