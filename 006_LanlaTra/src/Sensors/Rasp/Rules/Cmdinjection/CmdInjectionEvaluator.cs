/*
 * Tailors a signature evaluator to command injection: it ties itself to the command-injection rule
 * id, adds one custom searcher for chained Unix commands, and reports whether a value contains any
 * shell metacharacter or whitespace.
 */
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;
using DalteNo.TeamServerMessages.Rules;

namespace LanlaTra.Sensors.Rasp.Rules.Cmdinjection
{
    public class CmdInjectionEvaluator : SignatureEvaluator
    {
        public CmdInjectionEvaluator(int threshold)
            : base(threshold)
        {
            // Passes the rule's own id constant, so the evaluator and CmdInjectionRaspRule use the
            // same identifier.
            Init(CmdInjectionRaspRule.ruleId);
        }

        protected override List<CustomSearcher> BuildCustomSearchers()
        {
            return new List<CustomSearcher>{ new UnixChainedCommandSearcher() };
        }

        /// <summary>
        /// Scans left to right and returns true at the first &amp;, ;, |, $, &lt;, &gt;, backtick
        /// or whitespace character; for example "a b" is true at index 1, while "abc" or an empty
        /// string returns false.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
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

        protected override string RuleType { get { return "Command Injection"; } }

        protected override string ThresholdDisabledProperty { get { return "agent.dotnet.secret.defend_cmdinjection_disablethreshold"; } }
    }
}
