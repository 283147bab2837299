/*
 * Static, stateless helpers for protect rules. They decide whether a rule's mode blocks, copy the
 * matches in a SignatureEvaluationResult into an InputEvaluation as filter matches and scores,
 * sort a string's characters into InputTraits flags, and search a request's URI, query string,
 * method, headers, parameters and cookies for the input holding a given value. Each helper works
 * only on its arguments, so the calls need no particular order; HasTrait tests the flags that
 * GetCommonTraits builds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web;

using DalteNo.Configurations;
using DalteNo.Exceptions;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Sensors;
using LanlaTra.Utilities;

namespace LanlaTra.Protect.Rules
{
    public static class ProtectHelper
    {
        /// <summary>Returns true if the rule is blocking or blocking at perimeter</summary>
        public static bool IsInBlockingMode( this IConfigurableProtectRule rule ) {
            // Both BLOCKING and BLOCK_AT_PERIMETER count as blocking; any other mode, including
            // ones added to the enum later, falls to false.
            switch ( rule.Mode ) {
                case ProtectionMode.BLOCKING:
                case ProtectionMode.BLOCK_AT_PERIMETER:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Turns each character match in the evaluation result into a score for the agent to send to TeamServer.</summary>
        public static void AddFiltersFromResult( this InputEvaluation eval, SignatureEvaluationResult result ) {
            // Each list in the result stays null until its first match is added, so a null list
            // means no matches of that kind.
            if ( result.CustomSearchersFound != null ) {
                for ( var i = 0; i < result.CustomSearchersFound.Count; i++ ) {
                    var searcher = result.CustomSearchersFound[i];
                    // Custom searchers are recorded with a score of 0 each, and their combined
                    // score is added once afterwards, because SignatureEvaluationResult keeps only
                    // a total for them and not a score per searcher.
                    eval.AddFilterMatch( characters: searcher.Id, score: 0 );
                }
                eval.AddFilterScore(result.CustomSearcherTotal);
            }
            if ( result.PatternsMatched != null ) {
                for ( var i = 0; i < result.PatternsMatched.Count; i++ ) {
                    var p = result.PatternsMatched[i];
                    // Pattern and keyword scores are cast to int per match, so each one is added
                    // to the evaluation under its own id.
                    eval.AddFilterMatch( characters: p.Id, score: (int)p.Score );
                }
            }
            if ( result.KeywordsFound != null ) {
                for ( var i = 0; i < result.KeywordsFound.Count; i++ ) {
                    var keyword = result.KeywordsFound[i];
                    eval.AddFilterMatch(characters: keyword.Id, score: (int)keyword.Score );
                }
            }
        }

        /// <summary>Returns true if this InputTraits (the "this") has the specified InputTrait</summary>
        public static bool HasTrait( this InputTraits traits, InputTraits trait ) {
            // Returns true when any bit of trait is set in traits, so a mask that combines several
            // flags matches on any one of them; passing None always gives false.
            return ( traits & trait ) > 0;
        }

        /// <summary>
        /// Scans s once and maps four character facts onto flags. For example, "ab c" sets
        /// whitespace and non-alphanumeric, because a space is not a letter or digit, but not
        /// special, because the space is whitespace; the result is HasSpaces |
        /// AlphanumericAndSpacesOnly. An empty string yields AlphanumericOnly |
        /// AlphanumericAndSpacesOnly, and a null s throws.
        /// </summary>
        public static InputTraits GetCommonTraits( string s ) {
            var containsWhiteSpace = false;
            var containsNonAlphaNumeric = false;
            var containsNewlines = false;
            var containsSpecialCharacters = false;
            for ( var i = 0; i < s.Length; i++ ) {
                var c = s[i];
                var isWhitespace = char.IsWhiteSpace( c );
                var isLetterOrDigit = char.IsLetterOrDigit( c );
                containsWhiteSpace |= isWhitespace;
                containsNonAlphaNumeric = containsNonAlphaNumeric || !isLetterOrDigit;
                // '\n' and '\r' are also whitespace, so a newline sets containsWhiteSpace and
                // never counts as a special character.
                containsNewlines = containsNewlines || c == '\n' || c == '\r';
                containsSpecialCharacters = containsSpecialCharacters || ( !isLetterOrDigit && !isWhitespace );
                if ( containsWhiteSpace && containsNonAlphaNumeric && containsNewlines && containsSpecialCharacters ) {
                    // Every flag is set, nothing more can change
                    break;
                }
            }
            var traits = InputTraits.None;
            if ( !containsNonAlphaNumeric ) {
                traits |= InputTraits.AlphanumericOnly;
            }
            if ( containsWhiteSpace ) {
                traits |= InputTraits.HasSpaces;
            }
            if ( containsNewlines ) {
                traits |= InputTraits.HasNewLines;
            }
            // Special means neither letter, digit nor whitespace, so this flag is also set for
            // pure alphanumeric input.
            if ( !containsSpecialCharacters ) {
                traits |= InputTraits.AlphanumericAndSpacesOnly;
            }
            return traits;
        }

        /// <summary>
        /// Locates where the input that has the specified value exists in the request.
        /// </summary>
        /// <param name="httpUtility">The HTTP utility.</param>
        /// <param name="requestContext">The request context.</param>
        /// <param name="stringToMatch">The string to match.</param>
        /// <param name="input">The found input.</param>
        /// <returns>true if the input in the request was found; otherwise, false</returns>
        public static bool TryFindMatchingInput(IHttpUtility httpUtility, RequestContext requestContext, string stringToMatch, out UserInputDTM input)
        {
            const StringComparison strComparison = StringComparison.OrdinalIgnoreCase;

            // A null context or an empty search string skips every check and falls through to
            // return false with input set to null.
            if (requestContext != null && !string.IsNullOrEmpty(stringToMatch))
            {
                // Only the URI is matched by substring; every later check needs the whole value to
                // be equal, ignoring case. The checks run in a fixed order: URI, query string,
                // method, headers, parameter names and values, then cookies. The first hit wins,
                // so a value that appears in several places is reported by its earliest source.
                if (requestContext.Uri.IndexOf(stringToMatch, strComparison) >= 0)
                {
                    input = new UserInputDTM { Type = UserInputType.URI, Value = requestContext.Uri };
                    return true;
                }

                if (string.Compare(requestContext.QueryString, stringToMatch, strComparison) == 0)
                {
                    input = new UserInputDTM { Type = UserInputType.QUERYSTRING, Value = requestContext.QueryString };
                    return true;
                }

                if (string.Compare(requestContext.Method, stringToMatch, strComparison) == 0)
                {
                    input = new UserInputDTM { Type = UserInputType.METHOD, Value = requestContext.Method };
                    return true;
                }

                foreach (var kv in requestContext.Headers)
                {
                    var val = requestContext.GetHeaderValue(kv.Key);
                    if (string.Compare(val, stringToMatch, strComparison) == 0)
                    {
                        input = new UserInputDTM { Type = UserInputType.HEADER, Name = kv.Key, Value = val };
                        return true;
                    }
                }

                // For each parameter the name is tested before its values, so a string that equals
                // both a name and a value is reported as PARAMETER_NAME.
                foreach (var kv in requestContext.Parameters)
                {
                    if (string.Compare(kv.Key, stringToMatch, strComparison) == 0)
                    {
                        input = new UserInputDTM { Type = UserInputType.PARAMETER_NAME, Name = kv.Key, Value = kv.Key };
                        return true;
                    }

                    foreach (var val in requestContext.GetParameterValues(kv.Key))
                    {
                        if (string.Compare(val, stringToMatch, strComparison) == 0)
                        {
                            input = new UserInputDTM
                            {
                                Type = UserInputType.PARAMETER_VALUE,
                                Name = kv.Key,
                                Value = val
                            };
                            return true;
                        }
                    }
                }

                // A missing or unparsable Cookie header gives null here, which is replaced with an
                // empty list so the loop below simply does nothing.
                var cookies = httpUtility.ParseCookieHeader(requestContext.GetHeaderValue("Cookie"));
                if (cookies == null)
                {
                    cookies = new List<NameValuePair>();
                }

                foreach (var cookie in cookies)
                {
                    if (string.Compare(cookie.name, stringToMatch, strComparison) == 0)
                    {
                        input = new UserInputDTM { Type = UserInputType.COOKIE_NAME, Name = cookie.name, Value = cookie.value };
                        return true;
                    }
                    if (string.Compare(cookie.value, stringToMatch, strComparison) == 0)
                    {
                        input = new UserInputDTM { Type = UserInputType.COOKIE_VALUE, Name = cookie.name, Value = cookie.value };
                        return true;
                    }
                }

            }

            input = null;
            return false;
        }
    }
}
