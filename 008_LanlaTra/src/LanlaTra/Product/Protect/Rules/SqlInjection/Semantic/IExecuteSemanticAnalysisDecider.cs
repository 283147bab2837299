/*
 * Decides whether semantic analysis runs for a dataflow context, which is passed by ref, so the
 * callee works on the caller's variable.
 */
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic
{
    public interface IExecuteSemanticAnalysisDecider
    {
        bool ShouldExecute(ref DataflowContext context);
    }
}
