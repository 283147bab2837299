/*
 * Configures the base signature evaluator for the "cmd-injection" rule with the given threshold,
 * and adds one custom searcher for Unix chained commands. ContainsRequiredExploitCharacters acts
 * as a cheap pre-check. It returns true at the first shell metacharacter (& ; | $ < > or backtick)
 * or the first whitespace character, so "abc123" gives false while "ls -la" and "a;b" give true.
 * An empty string gives false.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;

namespace LanlaTra.Rasp.Rules.CmdInjection
{
    public class CmdInjectionEvaluator : SignatureEvaluator
    {
        public CmdInjectionEvaluator(int threshold) : base(threshold)
        {
            Init("cmd-injection");
        }

        protected override List<CustomSearcher> BuildCustomSearchers()
        {
            return new List<CustomSearcher>() { new UnixChainedCommandSearcher() };
        }

        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '&':
                        return true;
                    case ';':
                        return true;
                    case '|':
                        return true;
                    case '$':
                        return true;
                    case '<':
                        return true;
                    case '>':
                        return true;
                    case '`':
                        return true;
                }

                if (char.IsWhiteSpace(c))
                {
                    return true;
                }
            }

            return false;
        }

        protected override string ThresholdDisabledProperty
        {
            get
            {
                // Name of the configuration property that the base evaluator reads to switch off
                // threshold scoring for this rule.
                return "agent.dotnet.secret.defend_cmdinjection_disablethreshold";
            }
        }
    }
}
