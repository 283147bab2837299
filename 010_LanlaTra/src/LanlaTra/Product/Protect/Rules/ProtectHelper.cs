/*
 * Helpers for protect rules: they decide whether a rule's mode blocks, copy the matches from a
 * signature evaluation into an input evaluation as filter entries, and classify a string into
 * InputTraits flags that callers test with HasTrait.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Product.Protect.Rules
{
    public static class ProtectHelper
    {
        /// <summary>
        /// Both BLOCKING and BLOCK_AT_PERIMETER count as blocking; every other mode, OFF included,
        /// returns false.
        /// </summary>
        public static bool IsInBlockingMode(this IConfigurableProtectRule rule)
        {
            switch (rule.Mode)
            {
                case ProtectionMode.BLOCKING:
                case ProtectionMode.BLOCK_AT_PERIMETER:
                    // The temporary ability to block at perimeter is not used yet at this layer.  
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Custom searchers are recorded with score 0 and then get a single combined score.
        /// Patterns and keywords each carry their own score, cast to int.
        /// </summary>
        public static void AddFiltersFromResult(this InputEvaluation eval, SignatureEvaluationResult result)
        {
            // The SignatureEvaluationResult getters create empty lists on demand, so these checks
            // pass for any result, and CustomSearcherTotal is added even when it is 0.
            if (result.CustomSearchersFound != null)
            {
                foreach (var customSearcher in result.CustomSearchersFound)
                {
                    eval.AddFilterMatch(customSearcher.Id, 0);
                }

                //only 1 value represents the entire custom searcher score (CustomSearcherTotal)
                eval.AddFilterScore(result.CustomSearcherTotal);
            }

            if (result.PatternsMatched != null)
            {
                foreach (var patternSearcher in result.PatternsMatched)
                {
                    eval.AddFilterMatch(patternSearcher.Id, (int)patternSearcher.Score);
                }
            }

            if (result.KeywordsFound != null)
            {
                foreach (var keyword in result.KeywordsFound)
                {
                    eval.AddFilterMatch(keyword.Id, (int)keyword.Score);
                }
            }
        }

        public static bool HasTrait(this InputTraits traits, InputTraits trait)
        {
            // True when the two values share at least one flag bit, so a combined trait argument
            // matches if any one of its flags is present.
            return (traits & trait) > 0;
        }

        /// <summary>
        /// Example: "a b" has a space, which makes it non-alphanumeric but not special, so the
        /// result is HasSpaces | AlphanumericAndSpacesOnly. An empty string gives AlphanumericOnly
        /// | AlphanumericAndSpacesOnly. A null string throws when Length is read.
        /// </summary>
        public static InputTraits GetCommonTraits(string s)
        {
            bool hasNonAlnums = false;
            bool hasNewLines = false;
            bool hasSpaces = false;
            bool hasSpecialChars = false;

            for (var i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool isWhiteSpace = char.IsWhiteSpace(c);
                bool isLetterOrDigit = char.IsLetterOrDigit(c);

                hasNonAlnums |= !isLetterOrDigit;
                hasSpaces |= isWhiteSpace;
                // '\n' and '\r' are also whitespace, so a newline sets hasSpaces and does not set
                // hasSpecialChars.
                hasNewLines |= c == '\n' || c == '\r';
                
                hasSpecialChars |= !isLetterOrDigit && !isWhiteSpace;

                if (hasNonAlnums && hasNewLines && hasSpaces && hasSpecialChars)
                {
                    // No need to continue analysing the string once
                    // all the traits are known.

                    break;
                }
            }

            var result = InputTraits.None;

            if (!hasNonAlnums)
            {
                result |= InputTraits.AlphanumericOnly;
            }

            if (hasSpaces)
            {
                result |= InputTraits.HasSpaces;
            }

            if (hasNewLines)
            {
                result |= InputTraits.HasNewLines;
            }

            if (!hasSpecialChars)
            {
                result |= InputTraits.AlphanumericAndSpacesOnly;
            }

            return result;
        }

    }
}
