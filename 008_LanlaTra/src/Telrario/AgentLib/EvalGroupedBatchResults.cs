/*
 * Declares three read-only structs: a container pairing a findings list with a timings list, and
 * the finding and timing rows those lists hold. The container stores the list references it is
 * given without copying them, so later changes to those lists show through. The row structs have
 * no constructors.
 */
using System.Collections.Generic;

namespace Telrario.AgentLib
{
    public readonly struct EvalGroupedBatchResults
    {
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
