/*
 * Builds per-mode lookup tables from a list of input exclusions and answers whether a given rule,
 * URI and input is excluded. The constructor files each accepted exclusion under the key
 * "all-rules" or under each rule id it lists, in the assess table, the defend table or both, then
 * caches one flag per mode and input type so callers can skip matching cheaply. Lookups pick the
 * defend table for Protect and the assess table for any other mode, scan the "all-rules" list
 * before the rule's own list, and return the name of the first matcher whose type, URI and, for
 * named inputs, input name fit. The tables are written only during construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using NLog;

namespace LanlaTra.Product.Shared.Exclusions
{

    /// <summary>
    /// Processes InputExclusion settings from AppCreate
    /// </summary>
    public class InputExclusionProcessor
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(InputExclusionProcessor));

        /// <summary>
        /// Maps a rule id, or "all-rules", to matchers for exclusions whose modes include "assess";
        /// consulted for every mode except Protect.
        /// </summary>
        private readonly Dictionary<string, List<InputExclusionMatcher>> _assessDict = new Dictionary<string, List<InputExclusionMatcher>>();
        /// <summary>
        /// Same layout as the assess table, filled from exclusions whose modes include "defend" and
        /// consulted only for Protect.
        /// </summary>
        private readonly Dictionary<string, List<InputExclusionMatcher>> _defendDict = new Dictionary<string, List<InputExclusionMatcher>>();

        /// <summary>
        /// Ten flags, one per mode and input type, set once at the end of the constructor so the
        /// Has...Exclusions methods answer without scanning; all stay false if the constructor
        /// returns early.
        /// </summary>
        private readonly bool _hasAssessCookieExclusion;
        private readonly bool _hasProtectCookieExclusion;

        private readonly bool _hasAssessQuerystringExclusion;
        private readonly bool _hasProtectQuerystringExclusion;

        private readonly bool _hasAssessParameterExclusion;
        private readonly bool _hasProtectParameterExclusion;

        private readonly bool _hasAssessHeaderExclusion;
        private readonly bool _hasProtectHeaderExclusion;

        private readonly bool _hasAssessBodyExclusion;
        private readonly bool _hasProtectBodyExclusion;

        public InputExclusionProcessor(IList<InputExclusion> inputExclusions)
        {
            // A null or empty list leaves both tables empty and every flag false, so every later
            // query returns false.
            if (inputExclusions == null || inputExclusions.Count <= 0)
            {
                return;
            }
            // Pluralises the noun: a count of 1 gives "1 Input Exclusion:", 3 gives "3 Input
            // Exclusions:".
            Logger.Trace(() => $"Initializing {inputExclusions.Count} Input Exclusion{(inputExclusions.Count > 1 ? "s" : string.Empty)}:");
            foreach (var inputExclusion in inputExclusions)
            {
                AddExclusion(inputExclusion);
                // Logged after AddExclusion whether or not that call filed the exclusion.
                Logger.Trace($"  {inputExclusion}");
            }

            // Computed only after every exclusion is filed; a matcher with a null InputExclusion
            // is skipped by the null-conditional and counts for no type.
            _hasProtectCookieExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion?.InputType == ExclusionInputType.COOKIE));
            _hasAssessCookieExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion?.InputType == ExclusionInputType.COOKIE));

            _hasProtectQuerystringExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion?.InputType == ExclusionInputType.QUERYSTRING));
            _hasAssessQuerystringExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion?.InputType == ExclusionInputType.QUERYSTRING));

            _hasProtectParameterExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion?.InputType == ExclusionInputType.PARAMETER));
            _hasAssessParameterExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion?.InputType == ExclusionInputType.PARAMETER));

            _hasProtectHeaderExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion?.InputType == ExclusionInputType.HEADER));
            _hasAssessHeaderExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion?.InputType == ExclusionInputType.HEADER));

            _hasProtectBodyExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion?.InputType == ExclusionInputType.BODY));
            _hasAssessBodyExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion?.InputType == ExclusionInputType.BODY));
        }

        /// <summary>
        /// Any mode other than Protect reads the assess flags.
        /// </summary>
        public bool HasBodyExclusions(ExclusionMode mode) => mode == ExclusionMode.Protect ? _hasProtectBodyExclusion : _hasAssessBodyExclusion;
        public bool HasQuerystringExclusions(ExclusionMode mode) => mode == ExclusionMode.Protect ? _hasProtectQuerystringExclusion : _hasAssessQuerystringExclusion;
        public bool HasCookieExclusions(ExclusionMode mode) => mode == ExclusionMode.Protect ? _hasProtectCookieExclusion : _hasAssessCookieExclusion;
        public bool HasParameterExclusions(ExclusionMode mode) => mode == ExclusionMode.Protect ? _hasProtectParameterExclusion : _hasAssessParameterExclusion;
        public bool HasHeaderExclusions(ExclusionMode mode) => mode == ExclusionMode.Protect ? _hasProtectHeaderExclusion : _hasAssessHeaderExclusion;

        /// <summary>
        /// Querystring and body checks take no input name: a match depends only on rule, URI and
        /// type.
        /// </summary>
        public bool IsQueryStringExclusion(ExclusionMode mode, string ruleId, string uri, out string exclusionName) => ExclusionExists(mode, ruleId, uri, ExclusionInputType.QUERYSTRING, out exclusionName);
        public bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri, out string exclusionName) => ExclusionExists(mode, ruleId, uri, ExclusionInputType.BODY, out exclusionName);

        /// <summary>
        /// BODY and QUERYSTRING ignore inputName; every other type, such as cookie, header or
        /// parameter, must also match the input name.
        /// </summary>
        public bool IsInputExclusion(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType, string inputName, out string exclusionName)
        {
            switch (inputType)
            {
                case ExclusionInputType.BODY:
                    return IsBodyExclusion(mode, ruleId, uri, out exclusionName);
                case ExclusionInputType.QUERYSTRING:
                    return IsQueryStringExclusion(mode, ruleId, uri, out exclusionName);
                default:
                    return ExclusionExists(mode, ruleId, uri, inputType, inputName, out exclusionName);
            }
        }

        /// <summary>
        /// First match wins, in the order exclusions were filed. Example: an exclusion with modes
        /// ["assess"] and no AssessmentRules sits under "all-rules" and matches any ruleId in
        /// assess mode, while one listing rule "x" matches only when ruleId is "x". ruleId must not
        /// be null once the "all-rules" scan finds nothing, since Dictionary.TryGetValue throws on
        /// a null key.
        /// </summary>
        private bool ExclusionExists(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType, out string exclusionName)
        {
            var dict = mode == ExclusionMode.Protect ? _defendDict : _assessDict;
            // The global list is checked first, so an "all-rules" exclusion's name is reported
            // ahead of a rule-specific one for the same input.
            if (dict.TryGetValue("all-rules", out var list))
            {
                for (var i = 0; i < list.Count; i++)
                {
                    var exclusion = list[i];
                    if (exclusion.InputExclusion != null && exclusion.InputExclusion.InputType == inputType && exclusion.MatchesUri(uri))
                    {
                        exclusionName = exclusion.InputExclusion.Name;
                        return true;
                    }
                }
            }
            // No list for this rule means no rule-specific exclusion; the out parameter must still
            // be set before returning.
            if (!dict.TryGetValue(ruleId, out list))
            {
                exclusionName = null;
                return false;
            }
            for (var i = 0; i < list.Count; i++)
            {
                var exclusion = list[i];
                if (exclusion.InputExclusion != null && exclusion.InputExclusion.InputType == inputType && exclusion.MatchesUri(uri))
                {
                    exclusionName = exclusion.InputExclusion.Name;
                    return true;
                }
            }
            exclusionName = null;
            return false;
        }

        /// <summary>
        /// Same two-stage scan as the overload above, with the added requirement that
        /// MatchesInputName accepts inputName; the name is tested before the URI.
        /// </summary>
        private bool ExclusionExists(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType, string inputName, out string exclusionName)
        {
            var dict = mode == ExclusionMode.Protect ? _defendDict : _assessDict;
            if (dict.TryGetValue("all-rules", out var list))
            {
                for (var i = 0; i < list.Count; i++)
                {
                    var exclusion = list[i];
                    if (exclusion.InputExclusion != null && exclusion.InputExclusion.InputType == inputType && exclusion.MatchesInputName(inputName) && exclusion.MatchesUri(uri))
                    {
                        exclusionName = exclusion.InputExclusion.Name;
                        return true;
                    }
                }
            }
            if (!dict.TryGetValue(ruleId, out list))
            {
                exclusionName = null;
                return false;
            }
            for (var i = 0; i < list.Count; i++)
            {
                var exclusion = list[i];
                if (exclusion.InputExclusion != null && exclusion.InputExclusion.InputType == inputType && exclusion.MatchesInputName(inputName) && exclusion.MatchesUri(uri))
                {
                    exclusionName = exclusion.InputExclusion.Name;
                    return true;
                }
            }
            exclusionName = null;
            return false;
        }

        /// <summary>
        /// Files one exclusion into the tables; an exclusion that ExclusionManager rejects, or that
        /// has no Modes, is dropped without a log entry.
        /// </summary>
        private void AddExclusion(InputExclusion urlEx)
        {
            if (!ExclusionManager.IsValid(urlEx))
            {
                return;
            }
            if (urlEx.Modes == null)
            {
                return;
            }

            var hasAssess = urlEx.Modes.Contains("assess");
            var hasDefend = urlEx.Modes.Contains("defend");
            bool hasAssessAll = false;
            bool hasDefendAll = false;
            if (hasAssess)
            {
                // A null or empty AssessmentRules list makes the exclusion apply to every assess
                // rule.
                hasAssessAll = urlEx.AssessmentRules == null ||
                               urlEx.AssessmentRules.Count == 0;
            }
            if (hasDefend)
            {
                // Defend coverage is decided by Rules, not AssessmentRules.
                hasDefendAll = urlEx.Rules == null ||
                               urlEx.Rules.Count == 0;
            }
            if (hasAssessAll)
            {
                UpdateExclusionMap(_assessDict, "all-rules", urlEx, "assess");
            }
            if (hasDefendAll)
            {
                UpdateExclusionMap(_defendDict, "all-rules", urlEx, "defend");
            }
            // Rule ids are filed from AssessmentRules and Rules only for a mode the exclusion lists.
            if (hasAssess && urlEx.AssessmentRules != null)
            {
                // Example: modes ["assess","defend"], AssessmentRules ["a"], Rules null puts one
                // matcher under "a" in the assess table and one under "all-rules" in the defend
                // table. A rule id repeated in the list yields a duplicate matcher.
                foreach (var ruleId in urlEx.AssessmentRules)
                {
                    UpdateExclusionMap(_assessDict, ruleId, urlEx, "assess");
                }
            }
            if (hasDefend && urlEx.Rules != null)
            {
                foreach (var ruleId in urlEx.Rules)
                {
                    UpdateExclusionMap(_defendDict, ruleId, urlEx, "defend");
                }
            }
        }
        /// <summary>
        /// Creates the list for a key on first use and appends a fresh matcher on each call, so one
        /// exclusion may sit in several lists; the matcher receives the mode string and the key it
        /// was filed under.
        /// </summary>
        private static void UpdateExclusionMap(IDictionary<string, List<InputExclusionMatcher>> map, string ruleId, InputExclusion exclusion, string mode)
        {
            if (!map.ContainsKey(ruleId))
            {
                map[ruleId] = new List<InputExclusionMatcher>();
            }
            map[ruleId].Add(new InputExclusionMatcher(exclusion, mode, ruleId));
        }
    }
}
