/*
 * Specializes the signature evaluator for command injection: it supplies one extra searcher built
 * from the shared regex factory, and a quick character test that reports whether a value holds any
 * shell metacharacter or whitespace.
 */
using System.Collections.Generic;
using LanlaTra.Protect.Rules.Evaluators;
using DalteNo.Configurations;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    public class CmdInjectionEvaluator:SignatureEvaluator
    {
        private readonly RegexFactory _regexFactory;
        public CmdInjectionEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory) :
            base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory) { _regexFactory = regexFactory; }

        protected override List<ICustomSearcher> BuildCustomSearchers()
        {
            var searchers = new List<ICustomSearcher>();
            searchers.Add(new UnixChainedCommandSearcher(_regexFactory));
            return searchers;
        }

        /// <summary>
        /// Scans left to right and stops at the first hit. For example, "a b" returns true at the
        /// space and "id;ls" at the semicolon, while "abc123" and an empty string return false.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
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
                    case '`':
                        return true;
                }

                if (string.IsNullOrWhiteSpace(c.ToString())) { return true; }
            }

            return false;
        }
    }
}
