/*
 * Holds the tag and value conditions an object at a parameter position must meet; the two methods
 * test a set of tags against the required and disallowed lists.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DalteNo.Policy
{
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
            // Returns true on the first disallowed tag found in the set; an empty disallowed list
            // gives false.
            for (int i = 0; i < DisallowedTags.Length; i++)
            {
                if (tags.Contains(DisallowedTags[i]))
                    return true;
            }
            return false;
        }

        public bool MatchesAllRequiredTags(HashSet<string> tags, bool requiresTracked)
        {
            // An empty tag set fails if the requiresTracked argument is true (the RequiresTracked
            // field is not read here) or any tag is required; otherwise it passes, because the
            // loop below has nothing to check.
            if (tags.Count == 0)
            {
                if (requiresTracked || RequiredTags.Length > 0)
                    return false;
            }

            for (int i = 0; i < RequiredTags.Length; i++)
            {
                if (!tags.Contains(RequiredTags[i]))
                    return false;
            }
            return true;
        }

    }
}
