/*
 * Decides whether a rule finding on a request input is suppressed by configured input exclusions.
 * The constructor files each valid exclusion into one of two maps, one for assess and one for
 * protect, keyed by rule id. The key "all-rules" holds exclusions that name no rules. It then
 * caches per-mode, per-input-type flags so callers can skip lookups cheaply. A lookup picks the
 * map by mode, tries the "all-rules" entries first and then the entries for the given rule id,
 * filtering by input type and matching on URI and, for types other than body and querystring, on
 * input name. The maps are written only from the constructor.
 */
using System;
using System.Collections.Generic;
using DalteNo.EventTracking;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppCreate;
using System.Linq;

namespace LanlaTra.Exclusions
{
    public class InputExclusionProcessor
    {
		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("InputExclusionProcessor");
		/// <summary>
		/// These flags are set once in the constructor. They stay false when the exclusion list is
		/// null or empty, because the constructor returns before computing them.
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

        /// <summary>
        /// Maps a rule id, or "all-rules", to the matchers for the assess mode. The protect-mode
        /// counterpart below is read whenever the mode is Protect.
        /// </summary>
        private readonly Dictionary<string, List<InputExclusionMatcher>> _assessDict = new Dictionary<string, List<InputExclusionMatcher>>();
        private readonly Dictionary<string, List<InputExclusionMatcher>> _defendDict = new Dictionary<string, List<InputExclusionMatcher>>();

        public InputExclusionProcessor(IList<InputExclusion> inputExclusions)
        {
            // With no exclusions, both maps stay empty and every flag stays false, so each query
            // method returns false.
            if (inputExclusions == null || inputExclusions.Count <= 0)
            {
                return;
            }

            Logger.Trace(() => $"Initializing {inputExclusions.Count} exclusions");
            foreach (var inputExclusion in inputExclusions)
            {
                AddExclusion(inputExclusion);
            }

            // Each flag scans every list in the map, including "all-rules". Any and Exists stop at
            // the first matcher of the wanted type.
            _hasProtectCookieExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.COOKIE));
            _hasAssessCookieExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.COOKIE));
            _hasProtectQuerystringExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.QUERYSTRING));
            _hasAssessQuerystringExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.QUERYSTRING));
            _hasProtectParameterExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.PARAMETER));
            _hasAssessParameterExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.PARAMETER));
            _hasProtectHeaderExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.HEADER));
            _hasAssessHeaderExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.HEADER));
            _hasProtectBodyExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.BODY));
            _hasAssessBodyExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.BODY));
        }

		/// <summary>
		/// Any mode value other than Protect reads the assess flags. The same holds for the other
		/// Has and Is methods.
		/// </summary>
		public bool HasBodyExclusions(ExclusionMode mode)
		{
			return mode == ExclusionMode.Protect ? _hasProtectBodyExclusion : _hasAssessBodyExclusion;
		}

		public bool HasQuerystringExclusions(ExclusionMode mode)
		{
			return mode == ExclusionMode.Protect ? _hasProtectQuerystringExclusion : _hasAssessQuerystringExclusion;
		}

		public bool HasCookieExclusions(ExclusionMode mode)
		{
			return mode == ExclusionMode.Protect ? _hasProtectCookieExclusion : _hasAssessCookieExclusion;
		}

		internal bool HasParameterExclusions(ExclusionMode mode)
		{
			return mode == ExclusionMode.Protect
				       ? _hasProtectParameterExclusion
				       : _hasAssessParameterExclusion;
		}

		public bool HasHeaderExclusions(ExclusionMode mode)
		{
			return mode == ExclusionMode.Protect
				       ? _hasProtectHeaderExclusion
				       : _hasAssessHeaderExclusion;
		}

		public bool IsQueryStringExclusion(ExclusionMode mode, string ruleId, string uri)
		{
			return ExclusionExists(mode, ruleId, uri, ExclusionInputType.QUERYSTRING);
		}

		public bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri)
		{
			return ExclusionExists(mode, ruleId, uri, ExclusionInputType.BODY);
		}

		/// <summary>
		/// Body and querystring exclusions cover the whole input, so inputName is ignored for them
		/// and only type and URI must match. Cookie, header and parameter inputs also need the name
		/// to match.
		/// </summary>
		public bool IsInputExclusion(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType, string inputName)
        {
            switch (inputType)
            {
                case ExclusionInputType.BODY:
                    return IsBodyExclusion(mode, ruleId, uri);
                case ExclusionInputType.QUERYSTRING:
                    return IsQueryStringExclusion(mode, ruleId, uri);
                default:
                    return ExclusionExists(mode, ruleId, uri, inputType, inputName);
            }
        }

		/// <summary>
		/// An "all-rules" hit returns true whatever ruleId is. Only without one does the method
		/// fall through to the list for ruleId. A rule id with no entry yields false.
		/// </summary>
		private bool ExclusionExists(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType)
		{
			var exMap = mode == ExclusionMode.Protect ? _defendDict : _assessDict;

			if (exMap.TryGetValue("all-rules", out var inputExclusions))
			{
				foreach (var i in inputExclusions)
				{
					if (i.InputExclusion.InputType != inputType)
					{
						continue;
					}

					if (i.MatchesUri(uri))
					{
						return true;
					}
				}
			}

			// ruleId reaches Dictionary.TryGetValue here, which throws on a null key. So ruleId
			// must be non-null unless an "all-rules" entry has already matched.
			if (!exMap.TryGetValue(ruleId, out inputExclusions))
			{
				return false;
			}

			foreach (var i in inputExclusions)
			{
				if (i.InputExclusion.InputType != inputType)
				{
					continue;
				}

				if (i.MatchesUri(uri))
				{
					return true;
				}
			}

			return false;
		}

		private bool ExclusionExists(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType, string inputName)
        {
            var exMap = mode == ExclusionMode.Protect ? _defendDict : _assessDict;

            if (exMap.TryGetValue("all-rules", out var inputExclusions))
            {
                foreach (var i in inputExclusions)
                {
                    if (i.InputExclusion.InputType != inputType)
                    {
                        continue;
                    }

                    // Both the name and the URI must match on the same matcher. A name match under
                    // one exclusion and a URI match under another do not combine.
                    if (i.MatchesInputName(inputName) && i.MatchesUri(uri))
                    {
                        return true;
                    }
                }
            }

            if (!exMap.TryGetValue(ruleId, out inputExclusions))
            {
                return false;
            }

            foreach (var i in inputExclusions)
            {
                if (i.InputExclusion.InputType != inputType)
                {
                    continue;
                }

                if (!i.MatchesInputName(inputName))
                {
                    continue;
                }

                if (i.MatchesUri(uri))
                {
                    return true;
                }
            }

            return false;
        }

		/// <summary>
		/// Modes decide which maps receive the exclusion, and rule lists decide which keys. For
		/// example, Modes ["assess","defend"] with empty AssessmentRules and Rules ["r1","r2"]
		/// yields one matcher under assess "all-rules", plus one under defend "r1" and one under
		/// defend "r2".
		/// </summary>
		private void AddExclusion(InputExclusion urlEx)
        {
            // Exclusions failing validation are dropped without logging. They add nothing to
            // either map or flag set.
            if (!ExclusionProcessor.IsValid(urlEx))
            {
                return;
            }

            // Mode names are compared as exact strings, "assess" and "defend".
            var hasAssessmentMode = urlEx.Modes.Contains("assess");
            var allAssessmentRules = hasAssessmentMode && (urlEx.AssessmentRules == null || urlEx.AssessmentRules.Count == 0);
            var hasDefendMode = urlEx.Modes.Contains("defend");
            var allDefendRules = hasDefendMode && (urlEx.Rules == null || urlEx.Rules.Count == 0);

            if (allAssessmentRules)
            {
                UpdateExclusionMap(_assessDict, "all-rules", urlEx);
            }

            if (allDefendRules)
            {
                UpdateExclusionMap(_defendDict, "all-rules", urlEx);
            }

            // An empty rule list loops zero times, so an all-rules exclusion is not also filed
            // under individual ids.
            if (hasAssessmentMode && urlEx.AssessmentRules != null)
            {
                foreach (var ruleId in urlEx.AssessmentRules)
                {
                    UpdateExclusionMap(_assessDict, ruleId, urlEx);
                }
            }

            if (hasDefendMode && urlEx.Rules != null)
            {
                foreach (var ruleId in urlEx.Rules)
                {
                    UpdateExclusionMap(_defendDict, ruleId, urlEx);
                }
            }
        }

        /// <summary>
        /// Each call builds a new matcher. An exclusion listed under two rule ids therefore gets
        /// two separate matcher instances. A rule id repeated in the list adds a duplicate matcher,
        /// and lookups still return on the first match.
        /// </summary>
        private static void UpdateExclusionMap(Dictionary<string, List<InputExclusionMatcher>> map, string ruleId, InputExclusion exclusion)
        {
            if (!map.ContainsKey(ruleId))
            {
                map[ruleId] = new List<InputExclusionMatcher>();
            }

            map[ruleId].Add(new InputExclusionMatcher(exclusion));
        }
    }
}
