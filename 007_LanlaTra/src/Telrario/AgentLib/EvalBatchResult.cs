/*
 * Read-only value types for batch evaluation output. EvalBatchResult ties one
 * EvaluateInputBatchItem to a rule type, a score and matched ids. EvalGroupedBatchResults bundles
 * findings, each naming its own input type and value, with per-rule timings in nanoseconds.
 */
using System;
using System.Collections.Generic;
using NativeBuffer;

namespace Telrario.AgentLib
{
    public readonly struct EvalBatchResult
    {
        public EvaluateInputBatchItem Input { get; }

        public RuleType RuleType { get; }

        public double Score { get; }

        public IReadOnlyList<string> MatchedIds { get; }
    }

    public readonly struct EvalGroupedBatchResults
    {
        /// <summary>
        /// Keeps both list references exactly as given without copying them, so later changes the
        /// caller makes to those lists show through here.
        /// </summary>
        public EvalGroupedBatchResults(IList<EvalGroupedBatchFinding> findings, IList<EvalGroupedBatchTiming> timings)
        {
            Findings = findings;
            Timings = timings;
        }
        public IList<EvalGroupedBatchFinding> Findings { get; }
        public IList<EvalGroupedBatchTiming> Timings { get; }
    }

    public readonly struct EvalGroupedBatchFinding
    {
        public InputType Type { get; }
        public string Value { get; }
        public RuleType RuleType { get; }
        public double Score { get; }
        public IReadOnlyList<string> MatchedIds { get; }
    }

    public readonly struct EvalGroupedBatchTiming
    {
        public InputType Type { get; }
        public string Value { get; }
        public RuleType RuleType { get; }
        public long Nanoseconds { get; }
    }
}
