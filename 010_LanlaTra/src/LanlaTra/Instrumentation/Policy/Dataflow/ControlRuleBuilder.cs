/*
 * Turns a user-specified security control entry into a ControlRule, or into null when any part of
 * the entry is unusable. The entry supplies an API string with starred parameters, a control type
 * and rule names. CreateControlRuleFromEntry drives the pipeline: it parses the starred parameter
 * positions into source pointers, picks the target from the control type and those sources, strips
 * the stars to get a signature, checks the parsed signature parts, and maps rule names to event
 * tags. Each helper reports rejection by logging a warning and returning null, an empty array or
 * false. Any exception is caught and also becomes null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using NLog;

namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    public class ControlRuleBuilder : IControlRuleBuilder
    {
        #region private

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ControlRuleBuilder));

        /// <summary>
        /// Returned as the tag set when a sanitizer entry lists no rule names; the same array
        /// instance is handed to every such rule.
        /// </summary>
        private static readonly EventTag[] AllRuleSanitizer = {EventTag.CustomEncoded};

        /// <summary>
        /// Validator counterpart of AllRuleSanitizer, shared across rules in the same way.
        /// </summary>
        private static readonly EventTag[] AllRuleValidator = {EventTag.CustomValidated};

        #endregion

        #region public

        /// <summary>
        /// Returns null rather than throwing for every rejected entry, so callers only need a null
        /// check. A built rule always gets an empty stack denylist and takes its name and tag
        /// command from the entry.
        /// </summary>
        public ControlRule CreateControlRuleFromEntry(ControlRuleEntry controlEntry)
        {
            try
            {
                // The lambda form defers building the message until debug logging is actually
                // enabled.
                Logger.Debug(() => $"Processing TS-specified Control with API '{controlEntry.ControlApi}'.");

                if (string.IsNullOrEmpty(controlEntry.ControlApi))
                {
                    Logger.Warn("TS-specified Control has a null or empty API. Control will not be used.");
                    return null;
                }

                // Null here means that no parameter carried a '*' or that the parentheses could
                // not be parsed; the warning has already been logged.
                var sources = CreateSourcesForApi(controlEntry.ControlApi);
                if (sources == null) return null;

                // Must run after the sources exist, because a validator targets the first source's
                // parameter.
                var target    = GetTarget(controlEntry.ControlType, sources);
                // Removing the stars turns, for example, "Cls.M(string*, int)" into "Cls.M(string,
                // int)".
                var signature = CreateSignatureFromApi(controlEntry.ControlApi);
                if (signature == null || string.IsNullOrEmpty(signature))
                {
                    return null;
                }

                var commonDetails = new CommonRuleDetails(signature);
                // Rejects signatures where CommonRuleDetails could not yield a class type, return
                // type, method name or parameters.
                if (!IsSignatureValid(commonDetails.SigInfo, controlEntry.ControlApi)) return null;

                // A null Rules list throws inside CreateTags and lands in the catch below, so such
                // an entry also yields null.
                var tags = CreateTags(controlEntry.Rules, controlEntry.ControlType);

                Logger.Debug(() => $"Successfully created sanitizer for API '{controlEntry.ControlApi}'.");

                return new ControlRule(
                    controlEntry.RuleName,
                    commonDetails,
                    tags,
                    target,
                    sources,
                    controlEntry.TagCommand,
                    StackDenylist.EmptyStackDenyList);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, $"Error creating rule for ControlRuleEntry: '{controlEntry.ControlType}' - '{controlEntry.ControlApi}'");
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Builds one source pointer per starred parameter, in ascending parameter order. When
        /// there are none it returns null rather than an empty array, and
        /// CreateControlRuleFromEntry treats that as rejection.
        /// </summary>
        private static DataPointer[] CreateSourcesForApi(string api)
        {
            var idxs = GetParameterIndexesFromApi(api);
            if (!idxs.Any())
            {
                return null;
            }

            var sources = new List<DataPointer>();
            for (var i = 0; i < idxs.Length; i++)
            {
                var pointer = new DataPointer(DataPointer.PointerSource, DataPointerType.Parameter, idxs[i]);
                sources.Add(pointer);
            }

            return sources.ToArray();
        }

        /// <summary>
        /// Finds which parameters are marked with a trailing '*'. For example, "Cls.M(string*, int,
        /// string *)" takes the text between the first '(' and the first ')', splits it on commas
        /// and trims it into "string*", "int" and "string *", and returns [0, 2]. Every failure
        /// path logs a warning and returns an empty array.
        /// </summary>
        private static int[] GetParameterIndexesFromApi(string api)
        {
            if (api == null)
            {
                return Array.Empty<int>();
            }

            try
            {
                // Only the first '(' and the first ')' are used, so the parameter text is whatever
                // lies between those two characters.
                var parenStart = api.IndexOf("(", StringComparison.Ordinal);
                if (parenStart < 0)
                {
                    Logger.Warn($"Failed to find '(' opening parentheses in API '{api}'. User-specified security control will not be used.");
                    return Array.Empty<int>();
                }

                var parenEnd = api.IndexOf(")", StringComparison.Ordinal);
                if (parenEnd < 0)
                {
                    Logger.Warn($"Failed to find ')' closing parentheses in API '{api}'. User-specified security control will not be used.");
                    return Array.Empty<int>();
                }

                // For example, "M)(x*" finds ')' before '(' and would otherwise give a negative
                // substring length.
                if (parenStart > parenEnd)
                {
                    Logger.Warn($"Starting parentheses found after closing parentheses in API '{api}'. " +
                                "User-specified security control will not be used.");
                    return Array.Empty<int>();
                }

                var paramsString  = api.Substring(parenStart + 1, parenEnd - parenStart - 1);
                // Trimming lets a star be followed by whitespace before the comma or ')' and still
                // count.
                var paramsList    = paramsString.Split(',').Select(p => p.Trim()).ToList();
                if (!paramsList.Any())
                {
                    Logger.Warn($"Failed to find parameters in API '{api}'. User-specified security control will not be used.");
                    return Array.Empty<int>();
                }

                var sourceIndices = new List<int>();
                for (var i = 0; i < paramsList.Count; i++)
                {
                    // Index i is the zero-based position in the split list, which matches the
                    // parameter position.
                    if (!paramsList[i].EndsWith("*")) continue;
                    sourceIndices.Add(i);
                }

                if (!sourceIndices.Any())
                {
                    Logger.Warn($"Did not identify source parameters in API '{api}'. At least one parameter " +
                                "should be followed by '*' to indicate parameter to be validated/sanitized. User-specified security control will not be used.");
                    return Array.Empty<int>();
                }

                return sourceIndices.ToArray();
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, $"Error parsing source parameters in security control API '{api}'.");
            }

            return Array.Empty<int>();
        }

        /// <summary>
        /// Sanitizers write their result to the return value. Validators mark the checked argument
        /// itself, using the lowest starred index because sources are in ascending order. The
        /// validator case needs at least one source.
        /// </summary>
        private static DataPointer GetTarget(ControlType controlType, DataPointer[] sources)
        {
            return controlType switch
            {
                ControlType.Sanitizer => new DataPointer(DataPointer.PointerTarget, DataPointerType.Return),
                ControlType.Validator => new DataPointer(DataPointer.PointerTarget, DataPointerType.Parameter, sources[0].ParameterIndex),
                _ => throw new Exception()
            };
        }

        private static string CreateSignatureFromApi(string api)
        {
            // Stars are removed everywhere in the string, not only where they follow parameters.
            var signature = api?.Replace("*", string.Empty);
            if (string.IsNullOrEmpty(signature))
            {
                Logger.Warn($"User-specified security control with api: {api} resulted in a null or empty method signature. Security control will not be used.");
            }
            return signature;
        }

        /// <summary>
        /// All four parts must be present; the first missing one is logged and ends the check.
        /// </summary>
        private static bool IsSignatureValid(MethodSignatureInfo sig, string api)
        {
            if (sig == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(sig.ClassType))
            {
                Logger.Warn($"Failed to identify class type for API {api}. User-specified security control will not be used.");
                return false;
            }

            if (string.IsNullOrEmpty(sig.ReturnType))
            {
                Logger.Warn($"Failed to identify return type for API {api}. User-specified security control will not be used.");
                return false;
            }

            if (string.IsNullOrEmpty(sig.MethodName))
            {
                Logger.Warn($"Failed to identify method name for API {api}. User-specified security control will not be used.");
                return false;
            }

            if (sig.ParameterTypes == null || sig.ParameterTypes.Length == 0)
            {
                Logger.Warn($"Failed to identify parameters for API {api}. User-specified security control will not be used.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// With no rule names, the control applies to all rules and gets the shared catch-all tag
        /// array. Otherwise each name goes through the sanitizer or validator lookup chosen by
        /// controlType. Names that map to EventTag.Unknown are dropped, so a list of only unknown
        /// names yields an empty array rather than the catch-all. Names that map to the same tag
        /// each add it again.
        /// </summary>
        private static EventTag[] CreateTags(List<string> ruleNames, ControlType controlType)
        {
            if (ruleNames.Count == 0)
            {
                return controlType switch
                {
                    ControlType.Sanitizer => AllRuleSanitizer,
                    ControlType.Validator => AllRuleValidator,

                    //This should never get here, because all control types should be known
                    //at compile time.
                    _ => throw new ArgumentOutOfRangeException(nameof(controlType), $"Did not recognize control type: '{controlType}'.")
                };
            }

            var tags = new List<EventTag>();
            foreach (var ruleName in ruleNames)
            {
                switch (controlType)
                {
                    case ControlType.Sanitizer:
                    {
                        var tag = EventTagStringConverter.GetSanitizerTagForRule(ruleName);
                        if (tag != EventTag.Unknown)
                        {
                            tags.Add(tag);
                        }
                        break;
                    }
                    case ControlType.Validator:
                    {
                        var tag = EventTagStringConverter.GetValidatorTagForRule(ruleName);
                        if (tag != EventTag.Unknown)
                        {
                            tags.Add(tag);
                        }
                        break;
                    }

                    //This should never get here, because all control types should be known
                    //at compile time.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(controlType), $"Did not recognize control type: '{controlType}'.");
                }
            }

            return tags.ToArray();
        }
    }
}
