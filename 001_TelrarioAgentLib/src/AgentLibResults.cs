/*
 * Managed result types returned by AgentLib. The two check results hold the four unsigned indices
 * copied from CCheckQuerySinkResult, and EvalResult holds the rule, input type and score from one
 * CEvalResult.
 */
namespace Telrario.AgentLib
{
    public class CheckCmdTextResult
    {
        public ulong StartIndex;
        public ulong EndIndex;
        public ulong BoundaryOverrunIndex;
        public ulong InputBoundaryIndex;
    }

    public class CheckSqlQueryResult
    {
        public ulong StartIndex;
        public ulong EndIndex;
        public ulong BoundaryOverrunIndex;
        public ulong InputBoundaryIndex;
    }

    public class EvalResult
    {
        public RuleType RuleType { get; set; }
        public InputType InputType { get; set; }
        public double Score { get; set; }
    }
};
