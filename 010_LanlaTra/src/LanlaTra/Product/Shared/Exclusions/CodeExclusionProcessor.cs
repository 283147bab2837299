/*
 * Indexes code exclusions by mode and rule id and answers whether a stack trace is excluded for a
 * given rule. The constructor passes each exclusion through AddExclusion, which files it into an
 * assess map and a protect map, and then caches whether each map is non-empty. A lookup picks a
 * map by mode, tries the entries under the shared "all-rules" key before those under the rule's
 * own id, and reports the name of the first exclusion whose stack matcher accepts the stack.
 */
namespace LanlaTra.Product.Shared.Exclusions
{
    using System;
    using System.Collections.Generic;

    using DalteNo.Logs;
    using DalteNo.TeamServerMessages.AppCreate;
    using DalteNo.TeamServerMessages.ApplicationActivity;

    public class CodeExclusionProcessor
    {
        /// <summary>
        /// A null or empty list leaves both maps empty, so both cached flags end up false and every
        /// lookup returns false.
        /// </summary>
        public CodeExclusionProcessor(IList<CodeExclusion> codeExclusions)
        {
            if (codeExclusions != null)
            {
                if (codeExclusions.Count > 0)
                {
                    // The lambda overload builds the message only when trace logging is enabled;
                    // with 1 exclusion the header reads "Initializing 1 Code Exclusion:", and with
                    // 3 it reads "Initializing 3 Code Exclusions:".
                    Logger.Trace(
                        () =>
                            {
                                return
                                    $"Initializing {codeExclusions.Count} Code Exclusion{(codeExclusions.Count > 1 ? "s" : string.Empty)}:";
                            });

                    foreach (var codeEx in codeExclusions)
                    {
                        AddExclusion(codeEx);
                        // Each exclusion is logged even when AddExclusion skipped it for being
                        // invalid or having no modes.
                        Logger.Trace($"  {codeEx}");
                    }
                }
            }

            // The flags are computed once, after all exclusions are added; the maps are filled
            // only from this constructor, so the flags stay accurate.
            _hasProtectExclusions = _protectDict.Count > 0;
            _hasAssessExclusions = _assessDict.Count > 0;
        }

        public bool HasExclusions(ExclusionMode mode)
        {
            // Any mode other than Assess reads the protect flag.
            return mode == ExclusionMode.Assess ? _hasAssessExclusions : _hasProtectExclusions;
        }

        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, out string exclusionName)
        {
            var matched = false;
            exclusionName = null;

            // An unrecognized mode falls back to the assess map.
            var map = mode switch
            {
                ExclusionMode.Assess => _assessDict,
                ExclusionMode.Protect => _protectDict,
                _ => _assessDict
            };

            // A null or empty stack cannot match, so it is rejected before any matcher runs.
            if ((map.Count == 0) || (stack == null) || (stack.Count == 0))
            {
                return false;
            }

            // Handle the general rule exclusions first.
            if (map.TryGetValue("all-rules", out var exclusions))
            {
                // A match under "all-rules" returns at once, so once a general exclusion accepts
                // the stack, no rule-specific exclusion is consulted and the general one's name is
                // reported.
                foreach (var ex in exclusions)
                {
                    if (!ex.MatchesCodeStack(stack))
                    {
                        continue;
                    }

                    matched = true;
                    exclusionName = ex.Name;

                    return matched;
                }
            }

            // Now try the rule specific one.
            if (map.TryGetValue(ruleId, out exclusions))
            {
                // The rule id is used only after the general list misses; Dictionary.TryGetValue
                // throws on a null key, so ruleId must be non-null whenever this point is reached.
                foreach (var ex in exclusions)
                {
                    if (!ex.MatchesCodeStack(stack))
                    {
                        continue;
                    }

                    exclusionName = ex.Name;
                    matched = true;
                    return matched;
                }
            }

            // Reached with exclusionName still null when the rule has no entry or no listed
            // exclusion accepts the stack.
            return matched;
        }

        /// <summary>
        /// Same lookup order as the frame-list overload, for stacks given as strings; here only an
        /// empty map short-circuits, so a null or empty stack is passed on to each MatchesCodeStack
        /// call.
        /// </summary>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, IReadOnlyList<string> stack, out string exclusionName)
        {
            var matched = false;
            exclusionName = null;

            var map = mode switch
            {
                ExclusionMode.Assess => _assessDict,
                ExclusionMode.Protect => _protectDict,
                _ => _assessDict
            };

            if (map.Count == 0)
            {
                return false;
            }

            // Handle the general rule exclusions first.
            if (map.TryGetValue("all-rules", out var exclusions))
            {
                foreach (var ex in exclusions)
                {
                    if (!ex.MatchesCodeStack(stack))
                    {
                        continue;
                    }

                    matched = true;
                    exclusionName = ex.Name;

                    return matched;
                }
            }

            // Now try the rule specific one.
            if (map.TryGetValue(ruleId, out exclusions))
            {
                foreach (var ex in exclusions)
                {
                    if (!ex.MatchesCodeStack(stack))
                    {
                        continue;
                    }

                    exclusionName = ex.Name;
                    matched = true;
                    return matched;
                }
            }

            return matched;
        }

        private static readonly NLog.ILogger? Logger = NLogManager.CreateLogger(nameof(CodeExclusionProcessor));
        private readonly bool _hasProtectExclusions;
        private readonly bool _hasAssessExclusions;

        #region Internals

        /// <summary>
        /// Keyed by assessment rule id, or by "all-rules" for exclusions that list no assessment
        /// rules; each list keeps insertion order, which decides which name a lookup reports.
        /// </summary>
        private readonly Dictionary<string, List<CodeExclusion>> _assessDict =
            new Dictionary<string, List<CodeExclusion>>();

        private readonly Dictionary<string, List<CodeExclusion>> _protectDict =
            new Dictionary<string, List<CodeExclusion>>();

        /// <summary>
        /// An exclusion is filed under "all-rules" when its mode is listed and that mode's rule
        /// list is null or empty, and otherwise once under each listed rule id. Example: Modes
        /// {"assess","defend"} with no AssessmentRules and Rules {"sql-injection"} lands in the
        /// assess map under "all-rules" and in the protect map under "sql-injection".
        /// </summary>
        private void AddExclusion(CodeExclusion codeEx)
        {
            if (!ExclusionManager.IsValid(codeEx))
            {
                return;
            }

            if (codeEx.Modes == null)
            {
                return;
            }

            // Handle the 'ALL' exclusions first since those are easy.
            var all = codeEx.Modes.Contains("assess")
                && (codeEx.AssessmentRules == null || codeEx.AssessmentRules.Count == 0);
            if (all)
            {
                UpdateExclusionMap(_assessDict, "all-rules", codeEx);
            }

            var allDefend = codeEx.Modes.Contains("defend")
                && (codeEx.Rules == null || codeEx.Rules.Count == 0);
            if (allDefend)
            {
                UpdateExclusionMap(_protectDict, "all-rules", codeEx);
            }

            // Handle any specific rule exclusions, only for a mode the exclusion lists.
            if (codeEx.AssessmentRules != null && codeEx.Modes.Contains("assess"))
            {
                foreach (var rule in codeEx.AssessmentRules)
                {
                    UpdateExclusionMap(_assessDict, rule, codeEx);
                }
            }

            // The "defend" mode string feeds the protect map, which lookups reach through
            // ExclusionMode.Protect.
            if (codeEx.Rules != null && codeEx.Modes.Contains("defend"))
            {
                foreach (var rule in codeEx.Rules)
                {
                    UpdateExclusionMap(_protectDict, rule, codeEx);
                }
            }
        }

        /// <summary>
        /// A rule id repeated in one exclusion's list adds that exclusion twice to the same list;
        /// lookups return at the first match, so the result does not change.
        /// </summary>
        private static void UpdateExclusionMap(
            Dictionary<string, List<CodeExclusion>> map,
            string ruleId,
            CodeExclusion exclusion)
        {
            if (!map.ContainsKey(ruleId))
            {
                map[ruleId] = new List<CodeExclusion>();
            }

            map[ruleId].Add(exclusion);
        }
        #endregion
    }
}
