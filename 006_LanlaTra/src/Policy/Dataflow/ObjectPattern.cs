/*
 * Holds matching criteria for a tracked object: a parameter index, tags it must and must not
 * carry, and flags and regexes for its callers. Only the two tag checks are implemented here, each
 * testing a given tag set.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Policy;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Policy.Dataflow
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
        /// <summary>
        /// Returns true as soon as any disallowed tag is present. DisallowedTags must not be null,
        /// since its Length is read.
        /// </summary>
        public bool MatchesAnyDisallowedTags( HashSet<string> tags )
        {
            for( int i = 0; i < DisallowedTags.Length; i++ )
            {
                if( tags.Contains( DisallowedTags[i] ) ) return true;
            }
            return false;
        }

        public bool MatchesAllRequiredTags( HashSet<string> tags, bool requiresTracked )
        {
            // An empty tag set fails when the requiresTracked argument is true or any tag is
            // required. With no required tags and requiresTracked false, an empty set passes.
            if( tags.Count == 0 && (requiresTracked || RequiredTags.Length > 0) ) return false;
            for( int i = 0; i < RequiredTags.Length; i++ )
            {
                if( !tags.Contains( RequiredTags[i] ) ) return false;
            }
            return true;
        }
    }
}
