/*
 * Read-only struct without a constructor, so C# code can only create it with every property at its
 * default.
 */
using System.Collections.Generic;

namespace Telrario.AgentLib
{
    public readonly struct EvalBatchResult
    {
        public EvaluateInputBatchItem Input { get; }
        public RuleType RuleType { get; }
        public double Score { get; }
        public IReadOnlyList<string> MatchedIds { get; }
    }
}
