/*
 * Base for rule evaluators that score an input string against keyword, regex-pattern and custom
 * searchers. A subclass passes the attack threshold to the constructor and must call Init with its
 * rule id. Init loads that rule's searchers from ProtectManager's searcher settings and compiles
 * the regexes. Evaluate first checks the subclass's required-character gate, then runs keywords,
 * patterns and custom searchers in that order, collecting matches in one
 * SignatureEvaluationResult. When BreakOnThreshold is set, Evaluate returns as soon as the running
 * total reaches the threshold and at least one high-confidence match has been seen.
 * RemoveAllPatternsExcept later narrows the pattern list alone.
 */
using System;
using System.Text.RegularExpressions;
using Telrario.DalteNo.Utilities;
using Telrario.DalteNo.TeamServerMessages;
using System.Collections.Generic;
using Telrario.DalteNo.CommonConfig;

namespace LanlaTra.Protect.Rules
{
    public abstract class SignatureEvaluator
    {
        /// <summary>
        /// Impact levels compared with searcher scores; any score of ImpactHigh or above marks the
        /// result as a high-confidence match.
        /// </summary>
        public const int ImpactNone = 0;
        public const int ImpactLow = 1;
        public const int ImpactMedium = 2;
        public const int ImpactHigh = 3;
        public const int ImpactCritical = 4;

        /// <summary>
        /// Running total that Evaluate must reach before it may stop early; set only by the
        /// constructor.
        /// </summary>
        private int _attackTheshold;

        /// <summary>
        /// Filled by Init and stay null until then; Evaluate's loops test for null and simply skip
        /// unset lists.
        /// </summary>
        private List<KeywordSearcher> _keywords;
        private List<PatternSearcher> _patterns;
        private List<CustomSearcher> _customSearchers;

        public bool BreakOnThreshold { get; set; }

        protected abstract bool ContainsRequiredExploitCharacters(string value);

        protected abstract string ThresholdDisabledProperty { get; }

        protected abstract List<CustomSearcher> BuildCustomSearchers();

        /// <summary>
        /// Stores the threshold only; no searchers exist until the subclass calls Init.
        /// </summary>
        protected SignatureEvaluator(int threshold)
        {
            _attackTheshold = threshold;             
        }
        
        protected void Init(string ruleId)
        {
            BreakOnThreshold = !Config.Instance.GetBoolValue(ThresholdDisabledProperty);
            ProtectSearcherSettings settings = ProtectManager.Instance.SearcherSettings;

            // TryGetValue writes the out field even on a miss. The != true test sends a null
            // settings object, a null dictionary and a missing rule id alike to an empty list.
            if (settings?.Patterns?.TryGetValue(ruleId, out _patterns) != true)
            {
                _patterns = new List<PatternSearcher>();
            }

            // A rule id that is present but mapped to a null list also ends up with an empty list.
            _patterns = _patterns ?? new List<PatternSearcher>();
            SetRegexPattern(_patterns);
            Logging.LogVerbose($"Initializing {ruleId} evaluator with {_patterns.Count} pattern searchers");

            if (settings?.Keywords?.TryGetValue(ruleId, out _keywords) != true)
            {
                _keywords = new List<KeywordSearcher>();
            }

            _keywords = _keywords ?? new List<KeywordSearcher>();            
            Logging.LogVerbose($"Initializing {ruleId} evaluator with {_keywords.Count} keyword searchers");
            _customSearchers = BuildCustomSearchers();
        }

        /// <summary>
        /// The PatternSearcher objects come from the settings dictionary, so setting RegexPattern
        /// changes those shared objects. An invalid pattern makes the Regex constructor throw out
        /// of Init.
        /// </summary>
        private static void SetRegexPattern(List<PatternSearcher> patterns)
        {
            foreach(PatternSearcher pattern in patterns)
            {
                RegexOptions options = RegexOptions.Compiled | RegexOptions.Singleline;
                if (!pattern.IsCaseSensitive)
                {
                    options |= RegexOptions.IgnoreCase;
                }
                Regex p = new Regex(pattern.Pattern, options);
                pattern.RegexPattern = p;
            }
        }
                
        /// <summary>
        /// Gets the signature evaluation result. May break when threshold reached 
        /// depending on BreakOnThreshold. <see cref="Init(string)"/>
        /// </summary>
        /// <param name="value">input to evaluate for signature</param>
        /// <returns>The signature evaluation result</returns>
        public SignatureEvaluationResult Evaluate(string value)
        {            
            // When the gate fails, the empty result is returned with no searcher run.
            SignatureEvaluationResult result = new SignatureEvaluationResult();
            result.HasRequiredExploitCharacters = ContainsRequiredExploitCharacters(value);
            if (!result.HasRequiredExploitCharacters)
            {
                return result;
            }
           
            for (int i = 0; _keywords != null && i < _keywords.Count; i++)
            {
                KeywordSearcher keyword = _keywords[i];
                string keywordValue = keyword.KeywordWord;
                // Keywords match as plain substrings with ordinal comparison; only each searcher's
                // own flag decides case sensitivity.
                bool found = keyword.IsCaseSensitive ? (value.IndexOf(keywordValue, StringComparison.Ordinal) >= 0) : (value.IndexOf(keywordValue, StringComparison.OrdinalIgnoreCase) >= 0);
                if (found)
                {
                    result.AddKeywordFound(keyword);
                    if ((int)keyword.Score >= ImpactHigh)
                    {
                        result.MatchedHighConfidenceSignature = true;
                    }

                    // Stopping early needs both the threshold and a high-confidence match. A total
                    // at or over the threshold built only from low scores keeps evaluating.
                    if (BreakOnThreshold && result.KeywordTotal >= _attackTheshold 
                        && result.MatchedHighConfidenceSignature)
                    {
                        return result;
                    }
                }
            }

            for (int i = 0; _patterns != null && i < _patterns.Count; i++)
            {
                PatternSearcher pattern = _patterns[i];
                bool matched = pattern.RegexPattern.IsMatch(value);
                if (matched)
                {
                    result.AddPatternMatched(pattern);
                    if ((int)pattern.Score >= ImpactHigh)
                    {
                        result.MatchedHighConfidenceSignature = true;
                    }
                   
                    // The pattern phase adds keyword and pattern totals, so keyword hits found
                    // earlier count toward the threshold here.
                    if (BreakOnThreshold && result.KeywordTotal + result.PatternTotal >= 
                        _attackTheshold && result.MatchedHighConfidenceSignature)
                    {
                        return result;
                    }
                }
            }


            for (int i = 0; _customSearchers != null && i < _customSearchers.Count; i++)
            {
                CustomSearcher customSearch = _customSearchers[i];
                int value2 = 0;
                // A searcher that throws is logged and treated as impact 0, so the remaining
                // custom searchers still run.
                try
                {
                    value2 = customSearch.ImpactOf(value);
                }
                catch (Exception)
                {
                    Logging.LogDebug("Problem invoking searcher " + customSearch.Id + " on value " + value);
                }

                // Only positive impacts are recorded, and the raw impact is compared straight with
                // ImpactHigh.
                if (value2 > 0)
                {
                    result.AddCustomSearcherMatched(customSearch, value2);

                    if (value2 >= ImpactHigh)
                    {
                        result.MatchedHighConfidenceSignature = true;
                    }
                    if (BreakOnThreshold && result.TotalScore >= _attackTheshold 
                        && result.MatchedHighConfidenceSignature)
                    {
                        return result;
                    }
                }
            }

            // Reached only when no early exit fired, so every searcher ran and the result holds
            // every match.
            return result;
        }

        /// <summary>
        /// Remove any patterns from the internal collection that are not in the given list of IDs
        /// NOTE: by design, this should never remove keywords
        /// </summary>
        /// <param name="ids"></param>
        internal void RemoveAllPatternsExcept(List<string> ids)
        {
            // Builds a new list instead of removing in place. IDs are compared with List.Contains,
            // and keywords and custom searchers stay untouched.
            List<PatternSearcher> keeperPatterns = new List<PatternSearcher>();
            foreach (PatternSearcher pattern in _patterns)
            {
                if (ids.Contains(pattern.Id))
                {
                    keeperPatterns.Add(pattern);
                }
            }
            _patterns = keeperPatterns;
        }
    }
}
