/*
 * Configures SignatureEvaluator for reflected XSS. The constructor passes the threshold to the
 * base and calls Init with the rule id. BuildCustomSearchers supplies eleven custom searchers,
 * ContainsRequiredExploitCharacters gives a cheap character pre-check, and
 * ThresholdDisabledProperty names a configuration key.
 */
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator.Searchers;
using System.Collections.Generic;

namespace LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator
{
    /// <summary>
    /// Signature evaluator for reflected XSS, combining the signatures with custom searchers.
    /// </summary>
    public class XSSEvaluator : SignatureEvaluator
    {
        /// <summary>
        /// At least one of these must be present for a value to be an exploit
        /// </summary>
        private static char[] EXPLOIT_CHARACTERS = new char[] { '\'', '"', '=', '<', ';', '(', '`', '>', ':' };

        public XSSEvaluator(int threshold) : base(threshold)
        {
            // Same string as XSSRaspRule.RuleId.
            Init("reflected-xss");
        }

        /// <summary>
        /// Each call builds a fresh list holding fresh searcher instances.
        /// </summary>
        protected override List<CustomSearcher> BuildCustomSearchers()
        {
            List<CustomSearcher> searchers = new List<CustomSearcher>();
            searchers.Add(new FunctionDefinitionSearcher());
            searchers.Add(new NativeFunctionExecutionSearcher());
            searchers.Add(new MapAccessSearcher());
            searchers.Add(new StyleUrlInjectionSearcher());
            searchers.Add(new NoAlnumSearcher());
            searchers.Add(new VariableAssignmentSearcher());
            searchers.Add(new RedefinedFunctionSearcher());
            searchers.Add(new LocationSetSearcher());
            searchers.Add(new ImmediateFunctionExecutionSearcher());
            searchers.Add(new BehaviorUrlSearcher());
            searchers.Add(new LanlaTra.Sensors.Rasp.Rules.Xss.Evaluator.Searchers.LinkAndSrcTargetSearcher());
            return searchers;
        }

        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            foreach (char exploitCharacter in EXPLOIT_CHARACTERS)
            {
                if (value.IndexOf(exploitCharacter) > -1)
                {
                    return true;
                }
            }
            return false;
        }

        protected override string ThresholdDisabledProperty
        {
            get { return "Telrario.Defend.Xss.Threshold"; }
        }
    }
}
