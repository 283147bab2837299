using System;
using System.Collections.Generic;
using DalteNo.Configurations;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    /// <summary>
    /// CmdInjectionEvaluator custom searchers and checks for required special characters
    /// </summary>
    public class CmdInjectionEvaluator : Evaluators.SignatureEvaluator
    {
        /// <summary>
        /// Factory that creates regexes taking a shared query cache into account
        /// </summary>
        private readonly Evaluators.RegexFactory regexFactory;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ruleId">ID of the protect rule</param>
        /// <param name="attackThreshold">Evaluator score required to taint an input as an attack</param>
        /// <param name="configuration">Configuration provider</param>
        /// <param name="featuresEvaluator">Features evaluator passed to the base evaluator</param>
        /// <param name="regexFactory">factory for creating regular expressions</param>
        public CmdInjectionEvaluator(
            string ruleId,
            int attackThreshold,
            IConfiguration configuration,
            IProtectFeaturesEvaluator featuresEvaluator,
            Evaluators.RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
            this.regexFactory = regexFactory;
        }

        /// <summary>
        /// CmdInjectionEvaluator employs a Searcher to look for
        /// attacks that a regular expression cannot detect
        /// </summary>
        /// <returns>Cmdinjection custom searcher</returns>
        protected override List<ICustomSearcher> BuildCustomSearchers()
        {
            // The chained-command searcher shares the same regex factory as the base evaluator, so
            // both use the same query cache.
            return new List<ICustomSearcher> { new UnixChainedCommandSearcher(regexFactory) };
        }

        /// <summary>
        /// Whether the given input contains at least one of the special characters
        /// for this attack, otherwise this is not an exploit.
        /// </summary>
        /// <param name="value">the input value</param>
        /// <returns>true if the required characters are found, false otherwise</returns>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            // Any one of these characters, or any whitespace, is enough; an empty value returns
            // false. Whitespace counts because separating a command from its arguments needs it.
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                switch (c)
                {
                    case '&':
                    case ';':
                    case '|':
                    case '$':
                    case '<':
                    case '>':
                    // The backtick is included because it runs a command substitution in Unix
                    // shells, just like "$(" does.
                    case '`':
                        return true;

                    default:
                        if (char.IsWhiteSpace(c))
                        {
                            return true;
                        }

                        break;
                }
            }

            return false;
        }
    }
}
