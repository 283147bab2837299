/*
 * Static helpers used by protect rules. They read a rule's mode, copy signature matches from a
 * SignatureEvaluationResult into an InputEvaluation, sort a string into InputTraits flags and test
 * those flags, and find which part of an HTTP request equals or contains a matched string. The
 * methods share no state, and each works only on its arguments. TryFindMatchingInput checks
 * request parts in a fixed order and returns the first hit, so earlier parts win when a string
 * occurs in more than one place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Utilities;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Model.Http;
using LanlaTra.Plugins.Rasp;
using JetBrains.Annotations;
using NotNullAttribute = JetBrains.Annotations.NotNullAttribute;
using ProtectionMode = DalteNo.TeamServerMessages.ProtectionMode;

namespace LanlaTra.Product.Protect.Rules
{
    public static class ProtectHelper
    {
        /// <summary>
        /// Gets whether the <see cref="IConfigurableProtectRule"/> is in the enabled (blocking) mode.
        /// </summary>
        public static bool IsInBlockingMode(this IConfigurableProtectRule rule)
        {
            // Only the two blocking modes return true; OFF and any mode not listed
            // fall through to false.
            switch (rule.Mode)
            {
                case ProtectionMode.OFF:
                    return false;
                case ProtectionMode.BLOCK_AT_PERIMETER:
                case ProtectionMode.BLOCKING:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Copies every match in result into eval. Custom searchers are recorded with a score of 0,
        /// and their combined CustomSearcherTotal is passed once to AddFilterScore. Each pattern
        /// and keyword is recorded with its own Score cast to int.
        /// </summary>
        public static void AddFiltersFromResult(this InputEvaluation eval, SignatureEvaluationResult result)
        {
            // CustomSearchersFound creates its list on first read, so this block runs even when
            // nothing was added, and then passes a total of 0.
            if (result.CustomSearchersFound is { } customSearchers)
            {
                for (var i = 0; i < customSearchers.Count; i++)
                {
                    var c = customSearchers[i];
                    // This will add the custom searchers's PKs to the database,
                    // without this trial license users would not see the full message in the ui.
                    eval.AddFilterMatch(c.Id, 0);
                }

                eval.AddFilterScore(result.CustomSearcherTotal);
            }

            if (result.PatternsMatched is not null)
            {
                foreach (var m in result.PatternsMatched)
                {
                    eval.AddFilterMatch(m.Id, (int)m.Score);
                }
            }

            if (result.KeywordsFound is { } keywords)
            {
                foreach (var ki in keywords)
                {
                    eval.AddFilterMatch(ki.Id, (int)ki.Score);
                }
            }
        }

        [Pure]
        public static bool HasTrait([NotNull] this InputTraits traits, InputTraits trait)
        {
            // True when any bit of trait is set in traits, so a combined mask such as HasSpaces |
            // HasNewLines matches if either flag is present. A trait of None gives false.
            return (traits & trait) > 0;
        }

        /// <summary>
        /// Scans s once and sets a flag for each trait that holds across the whole string; s must
        /// not be null. An empty string has no character to disprove the two "only" flags, so it
        /// returns AlphanumericOnly | AlphanumericAndSpacesOnly.
        /// </summary>
        [Pure]
        public static InputTraits GetCommonTraits(string s)
        {
            bool hasWhitespace = false, hasNewline = false;
            bool hasOnlyAlphaNumeric = true;
            var hasAlphanumericAndWhitespace = true;

            for (var i = 0; i < s.Length; ++i)
            {
                var c = s[i];
                var isWhitespace = char.IsWhiteSpace(c);
                var isAlphaNumeric = char.IsLetterOrDigit(c);
                hasWhitespace |= isWhitespace;
                hasOnlyAlphaNumeric &= isAlphaNumeric;
                // char.IsWhiteSpace also counts '\n' and '\r' as whitespace, so any string that
                // gets HasNewLines also gets HasSpaces.
                hasNewline |= c == '\n' || c == '\r';
                hasAlphanumericAndWhitespace &= isAlphaNumeric || isWhitespace;
                // Once whitespace and a newline have been seen, and a character that is neither
                // letter, digit nor whitespace has appeared, no later character can change any
                // flag, so the scan stops early.
                if (hasWhitespace & !hasOnlyAlphaNumeric & hasNewline & !hasAlphanumericAndWhitespace)
                {
                    break;
                }
            }

            // Example: "ab c\n" leaves hasOnlyAlphaNumeric false and the other three true, giving
            // HasSpaces | HasNewLines | AlphanumericAndSpacesOnly.
            var traits = InputTraits.None;
            if (hasOnlyAlphaNumeric)
            {
                traits |= InputTraits.AlphanumericOnly;
            }

            if (hasWhitespace)
            {
                traits |= InputTraits.HasSpaces;
            }

            if (hasNewline)
            {
                traits |= InputTraits.HasNewLines;
            }

            if (hasAlphanumericAndWhitespace)
            {
                traits |= InputTraits.AlphanumericAndSpacesOnly;
            }

            return traits;
        }

        /// <summary>
        /// Determines which part of the request input
        /// matched the current string being evaluated.
        /// </summary>
        public static bool TryFindMatchingInput(IHttpUtility httpUtility, RequestData requestData, string stringToMatch, [NotNullWhen(true)] out UserInputDTM input)
        {
            // A null requestData skips every check and falls through to return false with input
            // set to null.
            if (requestData != null)
            {
                // null / empty attack found in rule
                if (string.IsNullOrEmpty(stringToMatch))
                {
                    // required to return input on null / empty string search attack
                    input = new UserInputDTM
                    {
                        Type = UserInputType.URI,
                        Value = requestData.Uri
                    };
                    return true;
                }

                // URL
                if (requestData.Uri.IndexOf(stringToMatch, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The URI is the only part matched by substring. Every later check needs the
                    // whole value to equal stringToMatch, ignoring case. Example: "admin" matches
                    // the URI "/Admin/login" here, but would not match a header whose value is
                    // "admin123".
                    input = new UserInputDTM
                    {
                        Type = UserInputType.URI,
                        Value = requestData.Uri
                    };
                    return true;
                }

                // Query Strings
                if (string.Compare(requestData.QueryString, stringToMatch, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    input = new UserInputDTM
                    {
                        Type = UserInputType.QUERYSTRING,
                        Value = requestData.QueryString
                    };
                    return true;
                }

                // HTTP Method
                if (string.Compare(requestData.Method, stringToMatch, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    input = new UserInputDTM
                    {
                        Type = UserInputType.METHOD,
                        Value = requestData.Method
                    };
                    return true;
                }

                // Headers
                foreach (var header in requestData.Headers)
                {
                    // The value is read through GetHeaderValue by key, and the first header whose
                    // value equals stringToMatch is returned.
                    var headerValue = requestData.GetHeaderValue(header.Key);
                    if (string.Compare(headerValue, stringToMatch, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        input = new UserInputDTM
                        {
                            Type = UserInputType.HEADER,
                            Name = header.Key,
                            Value = headerValue
                        };
                        return true;
                    }
                }

                // Parameter: Name or Value
                foreach (var parameterName in requestData.Parameters)
                {
                    // For each parameter the name is tested before its values. A string equal to
                    // both a name and one of that parameter's values is therefore reported as
                    // PARAMETER_NAME, with the name also used as Value.
                    if (string.Compare(parameterName.Key, stringToMatch, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        input = new UserInputDTM
                        {
                            Type = UserInputType.PARAMETER_NAME,
                            Name = parameterName.Key,
                            Value = parameterName.Key
                        };
                        return true;
                    }

                    foreach (var parameterValue in requestData.GetParameterValues(parameterName.Key))
                    {
                        if (string.Compare(parameterValue, stringToMatch, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            input = new UserInputDTM
                            {
                                Type = UserInputType.PARAMETER_VALUE,
                                Name = parameterName.Key,
                                Value = parameterValue
                            };
                            return true;
                        }
                    }
                }

                // Cookie Name or Value
                var cookies = httpUtility.ParseCookieHeader(requestData.GetHeaderValue("Cookie"))
                              ?? new List<ParsedNameValue>();
                // A null result from ParseCookieHeader is replaced by an empty list above, so a
                // request without a parseable Cookie header skips this loop and returns false.
                foreach (var cookie in cookies)
                {
                    // A cookie-name match still reports the cookie's value as Value, unlike the
                    // parameter-name case.
                    if (string.Compare(cookie.Name, stringToMatch, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        input = new UserInputDTM
                        {
                            Type = UserInputType.COOKIE_NAME,
                            Name = cookie.Name,
                            Value = cookie.Value
                        };
                        return true;
                    }

                    if (string.Compare(cookie.Value, stringToMatch, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        input = new UserInputDTM
                        {
                            Type = UserInputType.COOKIE_VALUE,
                            Name = cookie.Name,
                            Value = cookie.Value
                        };
                        return true;
                    }
                }
            }

            input = null;
            return false;
        }
    }
}
