/*
 * Holds the tag conditions a tracked value is checked against: tags that must all be present and
 * tags none of which may be present, along with a parameter index, flags and two regular
 * expressions.
 */
namespace DalteNo.Policy.Dataflow
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public class ObjectPattern
    {
        public string[] RequiredTags;
        public string[] DisallowedTags;

        public int ParameterIndex;

        public bool RequiresTracked;
        public bool StartsWithTaint;
        public bool RequiresTaintBeforeQs;

        public Regex UnsafeStart;
        public Regex GoodValueRegex;
        
        public bool MatchesAnyDisallowedTags(HashSet<string> tags)
        {
            // Stops at the first disallowed tag found in the set; an empty DisallowedTags array
            // gives false.
            for (int i = 0; i < DisallowedTags.Length; i++)
            {
                if (!tags.Contains(DisallowedTags[i]))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        public bool MatchesAllRequiredTags(HashSet<string> tags, bool requiresTracked)
        {
            // Uses the requiresTracked argument, not the field: an empty set fails if it is true
            // or if any tag is required. Example: tags {a} against required [a, b] fails at b.
            if (tags.Count == 0)
            {
                if (requiresTracked)
                {
                    return false;
                }

                if (RequiredTags.Length != 0)
                {
                    return false;
                }
            }

            int i = 0;
            for (; i < RequiredTags.Length; i++)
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
