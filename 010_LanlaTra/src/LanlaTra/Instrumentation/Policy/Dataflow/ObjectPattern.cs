/*
 * Describes the conditions that a parameter's value must meet. MatchesAllRequiredTags tests a
 * value's tag set against RequiredTags, and MatchesAnyDisallowedTags tests it against
 * DisallowedTags.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Policy.Dataflow;

namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    public class ObjectPattern
    {
        public int      ParameterIndex     { get; set; }
        public EventTag[] RequiredTags     { get; set; } = Array.Empty<EventTag>();
        public bool     RequiresTracked    { get; set; }
        public bool     StartsWithTaint    { get; set; }
        public bool     RequiresTaintBeforeQs { get; set; }
        public Regex    GoodValueRegex     { get; set; }
        public EventTag[] DisallowedTags { get; set; } = Array.Empty<EventTag>();

        /// <summary>
        /// Returns true as soon as one disallowed tag is found in the set; an empty DisallowedTags
        /// list always gives false.
        /// </summary>
        public bool MatchesAnyDisallowedTags(HashSet<EventTag> tags)
        {
            for (var i = 0; i < DisallowedTags.Length; i++)
            {
                if (tags.Contains(DisallowedTags[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the requiresTracked argument, not the RequiresTracked property. For example, with
        /// RequiredTags empty and requiresTracked true, the set {X} passes while an empty set
        /// fails.
        /// </summary>
        public bool MatchesAllRequiredTags(HashSet<EventTag> tags, bool requiresTracked)
        {
            // A value with no tags fails if any tag is required or it must be tracked; when
            // nothing is required, any set passes.
            if (tags.Count == 0 && (requiresTracked || RequiredTags.Length > 0))
            {
                return false;
            }

            for (var i = 0; i < RequiredTags.Length; i++)
            {
                if (!tags.Contains(RequiredTags[i])) return false;
            }
            return true;
        }

    }
}
