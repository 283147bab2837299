using DalteNo.Configurations;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Protect.Rules.Xss.Evaluator.Searchers;
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules.Xss.Evaluator
{
    public class XssEvaluator : SignatureEvaluator
    {
        /// <summary>
        /// One of these characters must be present for a value to count as a candidate; for example
        /// "alert(1)" qualifies through '('.
        /// </summary>
        private static readonly char[] exploitCharacters = {
            '\'',   // single quote
            '\"',   // double quote
            '=',    // equals
            '<',    // less-than
            ';',    // semicolon
            '(',    // open-paren
            '`',    // backquote
            '>',    // greater-than
            ':'     // colon
        };

        private readonly RegexFactory regexFactory;

        public XssEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
            this.regexFactory = regexFactory;
        }

        /// <summary>
        /// A new list is built on each call, each entry holding its own compiled regexes.
        /// </summary>
        protected override List<ICustomSearcher> BuildCustomSearchers()
        {
            return new List<ICustomSearcher>
            {
                // Add the XSS searchers
                // Order does not matter here as of now. Prioritization of search and everything else will get worked out at a later data, if needed.
                new FunctionDefinitionSearcher(regexFactory),           // priority 1
                new NativeFunctionExecutionSearcher(regexFactory),      // priority 2
                new MapAccessSearcher(regexFactory),                    // priority 3
                new StyleUrlInjectionSearcher(regexFactory),            // priority 4
                new NoAlnumSearcher(),                                  // priority 5
                new VariableAssignmentSearcher(regexFactory),           // priority 6
                new RedefinedFunctionSearcher(regexFactory),            // priority 7
                new LocationSetSearcher(regexFactory),                  // priority 8
                new ImmediateFunctionExecutionSearcher(regexFactory),   // priority 9
                new BehaviorUrlSearcher(regexFactory)                   // priority 10
            };
        }

        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            foreach (char exploitChar in exploitCharacters)
            {
                // Returns true on the first character found; an empty value returns false.
                if (value.IndexOf(exploitChar) > -1)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
