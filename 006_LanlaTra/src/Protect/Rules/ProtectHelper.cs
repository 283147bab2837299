/*
 * Extension and static helpers shared by Protect rules. They decide whether a rule's mode blocks,
 * copy signature results into an input evaluation, and classify a string into InputTraits bit
 * flags. They also locate which part of a request (URI, query string, method, header, parameter or
 * cookie) holds a given string. None of the helpers keep state between calls.
 */
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Sensors;
using LanlaTra.Utilities;
using System;
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules
{
    /// <summary>
    /// Assorted methods useful to all Protect Rule implementations.
    /// </summary>
    public static class ProtectHelper
    {
        /// <summary>
        /// Both BLOCK and BLOCK_AT_PERIMETER count as blocking; every other mode, including
        /// NO_ACTION, returns false.
        /// </summary>
        public static bool IsInBlockingMode(this IConfigurableProtectRule rule)
        {
            switch (rule.Mode)
            {
                case ProtectionMode.BLOCK:
                case ProtectionMode.BLOCK_AT_PERIMETER:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Transfers each matched searcher id from a signature result into the evaluation's filter
        /// list; lists the result never populated stay null and are skipped.
        /// </summary>
        public static void AddFiltersFromResult(this InputEvaluation eval, SignatureEvaluationResult result)
        {
            List<ICustomSearcher> customSearchers = result.CustomSearchersFound;
            if (customSearchers != null)
            {
                for (int i = 0; i < customSearchers.Count; i++)
                {
                    ICustomSearcher s = customSearchers[i];
                    // Custom searchers carry no per-searcher score here, so each is recorded with
                    // 0 and their combined score is added once below.
                    eval.AddFilterMatch(s.Id, 0);
                }
                // Example: two custom searchers whose scores summed to 30 give two matches at 0
                // plus one filter score of 30. This is added only when at least one custom
                // searcher exists.
                eval.AddFilterScore(result.CustomSearcherTotal);
            }

            List<PatternSearcher> patterns = result.PatternsMatched;
            if (patterns != null)
            {
                for (int i = 0; i < patterns.Count; i++)
                {
                    PatternSearcher s = patterns[i];
                    // Pattern and keyword scores are truncated to int, so a score of 7.9 is
                    // recorded as 7.
                    eval.AddFilterMatch(s.Id, (int)s.Score);
                }
            }

            List<KeywordSearcher> keywords = result.KeywordsFound;
            if (keywords != null)
            {
                for (int i = 0; i < keywords.Count; i++)
                {
                    KeywordSearcher k = keywords[i];
                    eval.AddFilterMatch(k.Id, (int)k.Score);
                }
            }
        }

        /// <summary>
        /// True when the two values share any bit, so passing a combined flag value succeeds if
        /// only one of its flags is set.
        /// </summary>
        public static bool HasTrait(this InputTraits traits, InputTraits trait)
        {
            // check if the byte value has a bit flag set for the provided trait
            return (traits & trait) > 0;
        }

        /// <summary>
        /// A few common but useful things to know about a string. 
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static InputTraits GetCommonTraits(string s)
        {
            // Each flag only moves from false to true, which lets the loop stop early once all
            // four are set.
            bool hasNonWordChar = false;
            bool hasWhiteSpace = false;
            bool hasNewlines = false;
            bool hasNonWordOrWhitespaceChars = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool isWhiteSpace = char.IsWhiteSpace(c);
                bool isWord = char.IsLetterOrDigit(c);
                hasWhiteSpace |= isWhiteSpace;
                // char.IsLetterOrDigit is Unicode-aware, so accented letters count as word
                // characters while '_' and punctuation do not.
                hasNonWordChar = hasNonWordChar || !isWord;
                hasNewlines = hasNewlines || c == '\n' || c == '\r';
                hasNonWordOrWhitespaceChars = hasNonWordOrWhitespaceChars || (!isWord && !isWhiteSpace);

                // Once all four flags are true no later character can change the result, so
                // scanning the rest is skipped.
                if (hasWhiteSpace && hasNonWordChar && hasNewlines && hasNonWordOrWhitespaceChars)
                {
                    // we have all of the info possible
                    break;
                }
            }

            // An empty string never sets a flag, so it yields AlphanumericOnly plus
            // AlphanumericAndSpacesOnly. For example, "a b" yields HasSpaces plus
            // AlphanumericAndSpacesOnly, and "a-b" yields neither alphanumeric flag.
            InputTraits traits = InputTraits.None;
            if (!hasNonWordChar)
            {
                traits |= InputTraits.AlphanumericOnly;
            }

            if (hasWhiteSpace)
            {
                traits |= InputTraits.HasSpaces;
            }

            if (hasNewlines)
            {
                traits |= InputTraits.HasNewLines;
            }

            // Whitespace is allowed here, so "a\nb" gets AlphanumericAndSpacesOnly and HasNewLines
            // but not AlphanumericOnly.
            if (!hasNonWordOrWhitespaceChars)
            {
                traits |= InputTraits.AlphanumericAndSpacesOnly;
            }
            return traits;
        }

        /// <summary>
        /// Searches request parts in a fixed order and returns the first hit as a UserInputDTM
        /// describing where the string was found. A null context or a null or empty string returns
        /// false with input set to null.
        /// </summary>
        public static bool TryFindMatchingInput(
            IHttpUtility httpUtility,
            RequestContext requestContext,
            string stringToMatch,
            out UserInputDTM input)
        {
            // Every comparison below ignores case using ordinal rules, so "SELECT" matches
            // "select".
            StringComparison comparer = StringComparison.OrdinalIgnoreCase;
            if (requestContext != null && !string.IsNullOrEmpty(stringToMatch))
            {
                // The URI is the only part tested by substring containment; every later part must
                // equal the whole string.
                if (requestContext.Uri.IndexOf(stringToMatch, comparer) >= 0)
                {
                    input = new UserInputDTM
                    {
                        Type = UserInputType.URL,
                        Value = requestContext.Uri,
                    };
                    return true;
                }

                // For example, "a=1&b=2" is matched here only by that exact string, not by "a=1".
                if (string.Compare(requestContext.QueryString, stringToMatch, comparer) == 0)
                {
                    input = new UserInputDTM
                    {
                        Type = UserInputType.QUERY_STRING,
                        Value = requestContext.QueryString,
                    };
                    return true;
                }

                if (string.Compare(requestContext.Method, stringToMatch, comparer) == 0)
                {
                    input = new UserInputDTM
                    {
                        Type = UserInputType.METHOD,
                        Value = requestContext.Method,
                    };
                    return true;
                }

                // Check headers
                foreach (KeyValuePair<string, List<string>> keyValue in requestContext.Headers)
                {
                    // The value comes from GetHeaderValue for the key rather than from the listed
                    // values, and only that single value is compared.
                    string headerValue = requestContext.GetHeaderValue(keyValue.Key);
                    if (string.Compare(headerValue, stringToMatch, comparer) == 0)
                    {
                        input = new UserInputDTM
                                {
                                    Type = UserInputType.HEADER,
                                    Name = keyValue.Key,
                                    Value = headerValue,
                                };
                        return true;
                    }
                }

                // Check parameters
                foreach (KeyValuePair<string, List<string>> keyValue in requestContext.Parameters)
                {
                    // check the name
                    if (string.Compare(keyValue.Key, stringToMatch, comparer) == 0)
                    {
                        // A parameter name match is reported with the name as both Name and Value.
                        input = new UserInputDTM
                                {
                                    Type = UserInputType.PARAMETER_NAME,
                                    Name = keyValue.Key,
                                    Value = keyValue.Key
                                };

                        return true;
                    }

                    // check all the values
                    List<string> values = requestContext.GetParameterValues(keyValue.Key);
                    // All values of a parameter are tried before moving on to the next parameter
                    // name.
                    foreach (string value in values)
                    {
                        string v = value as string;

                        if (string.Compare(v, stringToMatch, comparer) == 0)
                        {
                            input = new UserInputDTM
                                    {
                                        Type = UserInputType.PARAMETER,
                                        Name = keyValue.Key,
                                        Value = v
                                    };
                            return true;
                        }
                    }
                }

                // check cookies.
                List<NameValuePair> cookies = httpUtility.ParseCookieHeader(requestContext.GetHeaderValue("Cookie"));
                // A missing or unparseable Cookie header leaves nothing to scan, so an empty list
                // keeps the loop below valid.
                if (cookies == null)
                {
                    cookies = new List<NameValuePair>();
                }

                // Within each cookie the name is checked before the value, and both results carry
                // the cookie's name and value.
                foreach (NameValuePair nvp in cookies)
                {
                    if (string.Compare(nvp.name, stringToMatch, comparer) == 0)
                    {
                        input = new UserInputDTM
                                {
                                    Type = UserInputType.COOKIE_NAME,
                                    Name = nvp.name,
                                    Value = nvp.value
                                };
                        return true;
                    }
                    if (string.Compare(nvp.value, stringToMatch, comparer) == 0)
                    {
                        input = new UserInputDTM
                                {
                                    Type = UserInputType.COOKIE_VALUE,
                                    Name = nvp.name,
                                    Value = nvp.value
                                };
                        return true;
                    }
                }
            }
            // Reached when nothing matched or the preconditions failed; the out parameter must
            // still be assigned.
            input = null;
            return false;
        }
    }
}
