using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation.Policy.Dataflow;
using NLog;

namespace LanlaTra.Instrumentation.Policy.DataFlow
{
    /// <summary>
    /// Provides logic for parsing remote controls for Dataflow analysis.
    /// </summary>
    public class ControlRuleBuilder : IControlRuleBuilder
    {
        /// <summary>
        /// Logger is static, so one instance is shared by every builder and every call.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ControlRuleBuilder));

        // I think that right now, we don't really have a full method of applying validators and encoders at the same time.
        // So it might be more safe to just always allow them to apply on any action.
        private static readonly EventTag[] AllRuleSanitizer = { EventTag.CustomEncoded };
        /// <summary>
        /// With an empty rule list, CreateTags returns these shared arrays themselves, so every
        /// such rule holds the same instance; changing an element affects all of them.
        /// </summary>
        private static readonly EventTag[] AllRuleValidator = { EventTag.CustomValidated };

        /// <summary>
        /// Creates a TS control rule based on the entry passed in via security controls XML.
        /// </summary>
        /// <param name="controlEntry"><see cref="ControlRuleEntry"/> from XML that details the user-specified security control.</param>
        /// <returns>New <see cref="ControlRule"/> that will apply the user-specified rule, or null if parsing failed.</returns>
        public ControlRule CreateControlRuleFromEntry(ControlRuleEntry controlEntry)
        {
            ControlRule rule;

            // Every failure path below yields null rather than throwing, so a caller can skip one
            // bad control and keep loading the rest.
            try
            {
                // The lambda defers building the message until debug logging is enabled; if
                // controlEntry is null, the exception is caught below.
                Logger.Debug(() => $"Processing TS-specified Control with API '{ controlEntry.ControlApi }'.");

                // Checked first because every later step parses ControlApi.
                if (string.IsNullOrEmpty(controlEntry.ControlApi))
                {
                    Logger.Warn("TS-specified Control has a null or empty API. Control will not be used.");
                    rule = null;

                    return rule;
                }

                // The source parameter pointers are derived from the API being used here.
                var sources = CreateSourcesForApi(controlEntry.ControlApi);

                // If we couldn't figure out sources, give up
                if (sources == null)
                {
                    rule = null;

                    return rule;
                }

                // Target depends on the specifics of the rule type. If it is a sanitizer, it would be the source parameter
                // being operated upon (and thus altered by the rule). If it is a validator, it would be the return, because
                // any modifications to the source parameter variable would not actually transfer beyond the scope of the method.
                var target = GetTarget(controlEntry.ControlType, sources);

                // The signature is built from the same API string as the sources, so parameter
                // positions in the signature line up with the source indexes.
                var methodSignature = CreateSignatureFromApi(controlEntry.ControlApi);
                if (methodSignature == null || string.IsNullOrEmpty(methodSignature))
                {
                    // The CreateSignatureFromApi method handles logging for us, so we don't need to do any here.
                    rule = null;

                    return rule;
                }

                // Only the signature comes from the control; the remaining rule details are fixed
                // defaults for every user-specified control.
                var ruleDetails = new CommonRuleDetails(methodSignature, true, "", false, false, null, null, null);
                // Rejects signatures missing a class, return type, method name or parameters,
                // since the rule could never match a method.
                if (!IsSignatureValid(ruleDetails.SigInfo, controlEntry.ControlApi))
                {
                    // The IsSignatureValid method handles logging for us, so we don't need to do any here.
                    rule = null;

                    return rule;
                }

                // Tags come after all signature checks, so an unknown control type that got past
                // GetTarget still throws here and is caught below.
                var tags = CreateTags(controlEntry.Rules, controlEntry.ControlType);

                Logger.Debug(() => $"Successfully created sanitizer for API '{ controlEntry.ControlApi }'.");

                // Controls never carry a stack deny list, so they apply wherever the method is
                // called.
                rule = new ControlRule(controlEntry.RuleName, ruleDetails, tags, target, sources, controlEntry.TagCommand, StackDenylist.EmptyStackDenyList);
            }
            catch (Exception ex)
            {
                // Catches the bare Exception that GetTarget throws for an unknown control type, as
                // well as any parsing errors.
                Logger.Error(ex, $"Error creating rule for ControlRuleEntry: '{ controlEntry.ControlType }' - '{ controlEntry.ControlApi }'");
                rule = null;
            }

            return rule;
        }

        /// <summary>
        /// Parses the API of a TS-specified security control to discover which parameters should be used as source params.
        /// </summary>
        /// <param name="api">API value from TS remote control.</param>
        /// <returns>Array of <see cref="DataPointer"/> defining source parameters.</returns>
        private static DataPointer[] CreateSourcesForApi(string api)
        {
            // Identify the integers specified in the API after a method call, denoting where parameters go
            var paramIndexes = GetParameterIndexesFromApi(api);
            // An empty array is how GetParameterIndexesFromApi reports every parse failure, after
            // logging it, so both cases map to null here.
            if (paramIndexes == null || paramIndexes.Length == 0)
            {
                return null;
            }

            // Arguments must be numbered in order
            var prevParamIndex = -1;

            // Create data pointers for the source rule being applied
            var sources = new List<DataPointer>();
            foreach (var currentParamIndex in paramIndexes)
            {
                // Indexes must strictly increase; a duplicate counts as out of order.
                // GetParameterIndexesFromApi builds them ascending, so this only trips if that
                // method changes.
                if (currentParamIndex <= prevParamIndex)
                {
                    Logger.Warn($"API '{api}' has parameters out of numerical order. User-specified security control will not be used.");

                    return null;
                }

                prevParamIndex = currentParamIndex;

                // The index is the position in the API parameter list, including parameters not
                // marked as sources.
                sources.Add(new DataPointer("source", DataPointerType.Parameter, currentParamIndex));
            }

            return sources.ToArray();
        }

        /// <summary>
        /// Parses parameter indexes/types from user-specified API for a security control.
        /// 
        /// Example:
        ///   java.net.InetAddress isAnyLocalAddress(int*, int*, java.lang.String*) => [0, 1, 2]
        ///
        /// This logic assumes several things:
        ///     1) Source parameters must be flagged with '*'
        ///     2) Source parameters must be in numerical order, ex:
        ///        Overload1.javaMethodName(int*, int, int*, int*)
        ///        
        ///        In the above example, we don't support "(int*, int*, int)" even though:
        ///        1) We may have a valid operation, and
        ///        2) we have the metadata to see if it is valid.
        ///        
        ///        The reason for this assumption is that we are not entirely certain that we support renumbering valid parameters when
        ///        creating control rules. This decision may need to be revisited based on customer use cases.
        ///        
        /// We found that we have to have some kind of assumption like this to build the rules, but we do not know what
        /// kind of customer pushback we might get when we use it.
        /// 
        /// In the above example, we would like to do:
        ///      [[0], [1], [2], [2], [3]]  - Renumber parameters based on where they appear in the API definition,
        ///                                    in fact, making the rule more simple (and more similar to what our
        ///                                    framework would normally infer from XML/Jar definitions)
        ///      
        /// However, in the current working test example, it is [[0], [1, 2], [3]]. This does not require any renumbering
        /// because nothing was left out.
        ///     
        /// This will allow us to hot reload controls from TS and enforce them.
        /// </summary>
        /// <param name="api">API string defining the security control.</param>
        /// <returns>Array of source parameter indexes, empty if none could be identified.</returns>
        private static int[] GetParameterIndexesFromApi(string api)
        {
            if (api == null)
            {
                return Array.Empty<int>();
            }

            try
            {
                // The first '(' and the first ')' are used, so a parameter type that itself
                // contains parentheses ends the list early.
                var parenFoundIndex = api.IndexOf("(", StringComparison.Ordinal);
                if (parenFoundIndex < 0)
                {
                    Logger.Warn($"Failed to find '(' opening parentheses in API '{api}'. User-specified security control will not be used.");

                    return Array.Empty<int>();
                }

                var endParenFoundIndex = api.IndexOf(")", StringComparison.Ordinal);
                if (endParenFoundIndex < 0)
                {
                    Logger.Warn($"Failed to find ')' closing parentheses in API '{api}'. User-specified security control will not be used.");

                    return Array.Empty<int>();
                }

                // For example "a)b(c" has ')' before '(' and is rejected rather than passing a
                // negative length to Substring.
                if (parenFoundIndex > endParenFoundIndex)
                {
                    Logger.Warn($"Starting parentheses found after closing parentheses in API '{api}'. User-specified security control will not be used.");

                    return Array.Empty<int>();
                }

                // For "M(int*, int, String*)" this takes "int*, int, String*", the text strictly
                // between the parentheses.
                var paramsAsString = api.Substring(parenFoundIndex + 1, endParenFoundIndex - parenFoundIndex - 1);
                // Split always returns at least one element, so the Count == 0 branch below never
                // runs; "()" gives one empty entry that has no '*' and is rejected later.
                var paramsList = paramsAsString.Split(',').Select(p => p.Trim()).ToList();
                if (paramsList.Count == 0)
                {
                    Logger.Warn($"Failed to find parameters in API '{api}'. User-specified security control will not be used.");

                    return Array.Empty<int>();
                }

                // Based on TS UI, we know we are getting parameters in the form:
                // (int*, int, int*)
                var sourceParamIndexes = new List<int>();
                // For "(int*, int, String*)" this yields [0, 2], positions of the entries ending
                // in '*'.
                for (var i = 0; i < paramsList.Count; ++i)
                {
                    // Expecting param types to be in form '<param_type>* <param_name>'. No spaces allowed.
                    // Example: String* user_data
                    if (!paramsList[i].EndsWith("*"))
                    {
                        // Not a source param, just a potentially required param
                        continue;
                    }

                    // Add index of source parameter ("universal index", does not *necessarily* match framework argument
                    // index or metric contract parameter index).
                    sourceParamIndexes.Add(i);
                }

                // No parameters being operated on? That does not make sense for a source rule. Just ignore.
                if (sourceParamIndexes.Count == 0)
                {
                    Logger.Warn($"Did not identify source parameters in API '{api}'. At least one parameter should be followed by '*' to indicate parameter to be validated/sanitized. User-specified security control will not be used.");

                    return Array.Empty<int>();
                }

                return sourceParamIndexes.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Error parsing source parameters in security control API '{api}'.");

                return Array.Empty<int>();
            }
        }

        /// <summary>
        /// Declares which <see cref="DataPointer"/> is the target of a remote control (the object--parameter or
        /// return--on which the security control method operates).
        /// </summary>
        /// <param name="controlType">Control type, defines what object is targeted.</param>
        /// <param name="sources">Source pointers are required for validators in order to determine target.</param>
        /// <returns>A pointer to the object that the rule will act upon (such as a method return, or parameter).</returns>
        private static DataPointer GetTarget(ControlType controlType, DataPointer[] sources)
        {
            switch (controlType)
            {
                case ControlType.Sanitizer:
                    // A sanitizer's output is its return value.
                    return new DataPointer("target", DataPointerType.Return);
                case ControlType.Validator:
                    // A validator targets its first source parameter; sources is non-null and
                    // non-empty here because the caller returns early otherwise.
                    return new DataPointer("target", DataPointerType.Parameter, sources[0].ParameterIndex);
                default:
                    // Message-less exception for an unrecognized type; the caller's catch turns it
                    // into a null rule.
                    throw new Exception();
            }
        }

        /// <summary>
        /// Converts an API from web interface remote control format to Instrumentation-standard method signature.
        /// 
        /// They are close to the same already, except the '*' character must be removed to signify that parameters
        /// are NOT pointers.
        /// </summary>
        /// <param name="api">API string defining the security control.</param>
        /// <returns>Method signature to be used by CommonRuleDetails.</returns>
        private static string CreateSignatureFromApi(string api)
        {
            // Removes every '*', not just the ones on parameters.
            var methodSignature = api?.Replace("*", string.Empty);

            // A null or empty API is already rejected earlier, so this mainly guards an API made
            // only of '*' characters.
            if (string.IsNullOrEmpty(methodSignature))
            {
                Logger.Warn($"User-specified security control with api: {api} resulted in a null or empty method signature. Security control will not be used.");
            }

            return methodSignature;
        }

        /// <summary>
        /// Verifies parsed out method signature properties are not null.
        /// </summary>
        /// <param name="sig">Method signature to be checked.</param>
        /// <param name="api">Full API specified for the security control.</param>
        /// <returns>True if method signature is valid, false otherwise.</returns>
        private static bool IsSignatureValid(MethodSignatureInfo sig, string api)
        {
            // No log here, unlike the checks below, so a null SigInfo fails silently.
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

            // Cannot have 'null' parameters.
            // Cannot have 'empty' parameters, must at least be pointers.
            if (sig.ParameterTypes == null || sig.ParameterTypes.Length == 0)
            {
                Logger.Warn($"Failed to identify parameters for API {api}. User-specified security control will not be used.");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the tag to be attached to the newly operated-upon sanitized/validated value returned
        /// from the user-specified security control.
        /// </summary>
        /// <param name="ruleNames">Rule names must match the defaults in XML--Metadata Rule API will use these to match tags.</param>
        /// <param name="controlType">Control type changes the way the tags are processed.</param>
        /// <returns>Tag depending on type of control (sanitized/validated), from rules.</returns>
        private static EventTag[] CreateTags(List<string> ruleNames, ControlType controlType)
        {
            // Get tag that should apply to values passing through the targeted API.
            if (ruleNames.Count == 0)
            {
                // There are no rule names to reference a special type of tag, so create a sanitized/validated tag
                // that will apply to ANY rule.

                switch (controlType)
                {
                    case ControlType.Sanitizer:
                    {
                        return AllRuleSanitizer;
                    }

                    case ControlType.Validator:
                    {
                        return AllRuleValidator;
                    }

                    default:
                    {
                        throw new ArgumentOutOfRangeException(nameof(controlType), $"Did not recognize control type: '{ (int)controlType }'.");
                    }
                }
            }

            var eventTags = new List<EventTag>();

            foreach (var ruleName in ruleNames)
            {
                switch (controlType)
                {
                    case ControlType.Sanitizer:
                    {
                        var tag = EventTagStringConverter.GetSanitizerTagForRule(ruleName);

                        // Rule names with no matching tag are skipped, so the result can be empty
                        // even when names were given, and the control then adds no tag.
                        if (tag == EventTag.A_UNKNOWN)
                        {
                            continue;
                        }

                        eventTags.Add(tag);
                        // This break leaves only the switch; the foreach goes on to the next name.
                        break;
                    }

                    case ControlType.Validator:
                    {
                        var tag = EventTagStringConverter.GetValidatorTagForRule(ruleName);

                        if (tag == EventTag.A_UNKNOWN)
                        {
                            continue;
                        }

                        eventTags.Add(tag);
                        break;
                    }

                    default:
                    {
                        throw new ArgumentOutOfRangeException(nameof(controlType), $"Did not recognize control type: '{ (int)controlType }'.");
                    }
                }
            }

            return eventTags.ToArray();
        }
    }
}
