/*
 * Reports a fixed list of the two feature names this agent implements, returning the same static
 * array on each call.
 */
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules
{
    /// <summary>
    ///     Supporting dependencies via Protect Evaluate messages
    /// </summary>
    public class ProtectFeaturesEvaluator : IProtectFeaturesEvaluator
    {
        private static readonly string[] ImplementedFeatures =
        {
            "sqli-worth-watching-v2",
            "cmdi-worth-watching-v2"
        };

        /// <inheritdoc />
        public IReadOnlyList<string> GetImplementedFeatures() => ImplementedFeatures;
    }
}
