using System;
using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator
{
    public class XSSEvaluator : SignatureEvaluator
    {
        /// <summary>
        /// Cheap gate before the searchers run: an input containing none of these characters never
        /// reaches signature matching, so removing one here hides every exploit that needs only it.
        /// </summary>
        private static char[] EXPLOIT_CHARACTERS = new char[] { '\'', '\"', '=', '<', ';', '(', '`', '>', ':' };

        // Signature evaluator will use this
        protected override string ThresholdDisabledProperty { get { return "agent.dotnet.secret.protect_xss_disablethreshold"; } }

        // hardcoded becuase no other XSSEvaluators will ever exist and
        // it's defined in .NET-Rules and not something we can change in Java.
        public XSSEvaluator(int threshold) : base(threshold)
        {
            // The rule name passed to the base class is fixed; "reflected-xss" must match the
            // identifier the rest of the system uses for this rule.
            Init("reflected-xss");
        }

        /// <summary>
        /// Build searchers list for SignatureEvaluator.
        /// XSS Evaluator uses all hardcoded searchers.
        /// These are listed in regex definition order.
        /// </summary>
        /// <returns>The list of possible Searchers.</returns>
        protected override List<CustomSearcher> BuildCustomSearchers()
        {
            // Order follows the regex definition order, so keep new searchers in the same relative
            // position as their definitions.
            return new List<CustomSearcher>
            {
                new LanlaTra.Protect.Rules.Xss.Evaluator.Searchers.FunctionDefinitionSearcher(),
                new LanlaTra.Protect.Rules.Xss.Evaluator.Searchers.NativeFunctionExecutionSearcher(),
                new LanlaTra.Protect.Rules.Xss.Evaluator.Searchers.MapAccessSearcher(),
                new LanlaTra.Protect.Rules.Xss.Evaluator.Searchers.StyleUrlInjectionSearcher(),
                new LanlaTra.Protect.Rules.Xss.Evaluator.Searchers.NoAlnumSearcher(),
                new LanlaTra.Protect.Rules.Xss.Evaluator.Searchers.VariableAssignmentSearcher(),
                new LanlaTra.Protect.Rules.Xss.Evaluator.Searchers.RedefinedFunctionSearcher(),
                new LanlaTra.Protect.Rules.Xss.Evaluator.Searchers.LocationSetSearcher(),
                new LanlaTra.Protect.Rules.Xss.Evaluator.Searchers.ImmediateFunctionExecutionSearcher(),
                new LanlaTra.Protect.Rules.Xss.Evaluator.Searchers.BehaviorUrlSearcher(),
                new LanlaTra.Protect.Rules.Xss.Evaluator.Searchers.LinkAndSrcTargetSearcher(),
            };
        }

        /// <summary>
        /// Fast pre-check: at least one of these punctuation characters must
        /// occur in the input in order to have an exploit.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            // Returns on the first hit; an empty string has no hits and is reported as needing no
            // further checks.
            for (int i = 0; i < EXPLOIT_CHARACTERS.Length; ++i)
            {
                if (value.IndexOf(EXPLOIT_CHARACTERS[i]) > -1)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
