/*
 * Exposes a fixed list of implemented Protect feature names; every call returns the same shared
 * one-element static array rather than a new copy.
 */
using DalteNo.TeamServerMessages;

namespace LanlaTra.Protect.Rules
{
    public class ProtectFeaturesEvaluator : IProtectFeaturesEvaluator
    {
        static private readonly string[] _implementedFeatures = new[] { "sqli-worth-watching-v2" };

        public string[] GetImplementedFeatures()
        {
            return _implementedFeatures;
        }
    }
}
