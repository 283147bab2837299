/*
 * Signature evaluator for the "path-traversal" rule. It supplies an empty, non-null searcher list.
 * Its pre-check always returns true, so every value reaches the signatures.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;

namespace LanlaTra.Sensors.Rasp.Rules.Pathtraversal
{
    public class PathTraversalEvaluator : SignatureEvaluator
    {
        public PathTraversalEvaluator(int threshold) : base(threshold)
        {
            Init("path-traversal");
        }

        protected override string ThresholdDisabledProperty
        {
            get
            {
                return "agent.dotnet.secret.defend_pathtraversal_disablethreshold";
            }
        }

        protected override List<CustomSearcher> BuildCustomSearchers()
        {
            return new List<CustomSearcher>();
        }

        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            return true;
        }
    }
}
