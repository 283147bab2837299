/*
 * Defines plain data carriers for text checks and rule evaluation: index records for command-text
 * and SQL-query checks, a batch input item, per-item and grouped evaluation results, and per-rule
 * timings. None of these types validates or computes anything. Each value is set through a
 * constructor, a public field or a setter and is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Security;

namespace Telrario.AgentLib
{
    /// <summary>
    /// All four indices are public mutable ulong fields that start at zero. The type has the same
    /// shape as CheckSqlQueryResult but is a separate type, so one cannot be passed where the other
    /// is expected.
    /// </summary>
    public class CheckCmdTextResult
    {
        public ulong StartIndex;
        public ulong EndIndex;
        public ulong BoundaryOverrunIndex;
        public ulong InputBoundaryIndex;
    }

    public readonly struct EvalBatchResult
    {
        /// <summary>
        /// Keeps the whole input item, so its Key, Value and Type stay attached to the score and
        /// matched ids.
        /// </summary>
        public EvalBatchResult(EvaluateInputBatchItem input, RuleType ruleType, double score, IReadOnlyList<string> matchedIds)
        {
            Input = input;
            RuleType = ruleType;
            Score = score;
            MatchedIds = matchedIds;
        }

        public EvaluateInputBatchItem Input { get; }
        public RuleType RuleType { get; }
        public double Score { get; }
        public IReadOnlyList<string> MatchedIds { get; }
    }

    public readonly struct EvalGroupedBatchResults
    {
        /// <summary>
        /// Both lists are stored as the references passed in, and null is not rejected. Because the
        /// type is IList, callers can still add or remove entries after construction, even though
        /// the struct itself is readonly.
        /// </summary>
        public EvalGroupedBatchResults(IList<EvalGroupedBatchFinding> findings, IList<EvalGroupedBatchTiming> timings)
        {
            Findings = findings;
            Timings = timings;
        }

        public IList<EvalGroupedBatchFinding> Findings { get; }
        public IList<EvalGroupedBatchTiming> Timings { get; }
    }

    /// <summary>
    /// A value created with the parameterless new has null Value and MatchedIds and a zero Score.
    /// </summary>
    public readonly struct EvalGroupedBatchFinding
    {
        public EvalGroupedBatchFinding(InputType type, string value, RuleType ruleType, double score, IReadOnlyList<string> matchedIds)
        {
            Type = type;
            Value = value;
            RuleType = ruleType;
            Score = score;
            MatchedIds = matchedIds;
        }

        public InputType Type { get; }
        public string Value { get; }
        public RuleType RuleType { get; }
        public double Score { get; }
        public IReadOnlyList<string> MatchedIds { get; }
    }

    public readonly struct EvalGroupedBatchTiming
    {
        /// <summary>
        /// The nanosecond count is stored as given, with no unit conversion or range check.
        /// </summary>
        public EvalGroupedBatchTiming(InputType type, string value, RuleType ruleType, long nanoseconds)
        {
            Type = type;
            Value = value;
            RuleType = ruleType;
            Nanoseconds = nanoseconds;
        }

        public InputType Type { get; }
        public string Value { get; }
        public RuleType RuleType { get; }
        public long Nanoseconds { get; }
    }

    /// <summary>
    /// Unlike the readonly result structs, this class is mutable. It also carries matched ids as a
    /// byte array rather than a string list, and that array is null until set.
    /// </summary>
    public class EvalResult
    {
        public RuleType RuleType { get; set; }
        public InputType InputType { get; set; }
        public double Score { get; set; }
        public byte[] MatchedIds { get; set; }
    }

    public readonly struct EvaluateInputBatchItem
    {
        /// <summary>
        /// Null Value or Key strings are accepted without any check.
        /// </summary>
        public EvaluateInputBatchItem(string value, string key, InputType type)
        {
            Value = value;
            Key = key;
            Type = type;
        }

        public string Value { get; }
        public string Key { get; }
        public InputType Type { get; }
    }

    /// <summary>
    /// A new instance has all four indices at zero until they are assigned.
    /// </summary>
    public class CheckSqlQueryResult
    {
        public ulong StartIndex;
        public ulong EndIndex;
        public ulong BoundaryOverrunIndex;
        public ulong InputBoundaryIndex;
    }
}
