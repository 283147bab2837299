using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Protect.Rules.Xss.Evaluator.Searchers;
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules.Xss.Evaluator
{
    /// <summary>
    /// XSS Evaluator with custom searchers for XSS.
    /// </summary>
    public class XssEvaluator : SignatureEvaluator
    {
        /// <summary>
        /// At least one of these characters must be present for a value to be treated as a possible
        /// exploit.
        /// </summary>
        private static readonly char[] ExploitCharacters = { '\'', '"', '=', '<', ';', '(', '`', '>', ':' };
        private readonly RegexFactory _regexFactory;

        /// <summary>
        /// Constructs a new XSS Signature Evaluator
        /// </summary>
        /// <param name="ruleId">Id of this protect rule</param>
        /// <param name="attackThreshold">Minimum signature score value to be considered an attack, as opposed to just worth watching</param>
        /// <param name="configuration">Telrario configuration system</param>
        /// <param name="featuresEvaluator">Used to evaluate what protect features are enabled</param>
        /// <param name="regexFactory">Factory for creating regex with global timeouts</param>
        public XssEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
            _regexFactory = regexFactory;
        }

        /// <summary>
        /// These searchers are handed to the base evaluator in this order.
        /// </summary>
        protected override List<ICustomSearcher> BuildCustomSearchers()
        {
            return new List<ICustomSearcher>
            {
                new FunctionDefinitionSearcher(_regexFactory),
                new NativeFunctionExecutionSearcher(_regexFactory),
                new MapAccessSearcher(_regexFactory),
                new StyleUrlInjectionSearcher(_regexFactory),
                new NoAlnumSearcher(),
                new VariableAssignmentSearcher(_regexFactory),
                new RedefinedFunctionSearcher(_regexFactory),
                new LocationSetSearcher(_regexFactory),
                new ImmediateFunctionExecutionSearcher(_regexFactory),
                new BehaviorUrlSearcher(_regexFactory),
            };
        }

        /// <summary>
        /// This is true if any exploit character appears. For example, "abc" gives false and "a=b"
        /// gives true; an empty string gives false.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            for (int i = 0; i < ExploitCharacters.Length; i++)
            {
                if (value.IndexOf(ExploitCharacters[i]) > -1)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
