using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic
{
    /// <summary>
    /// This interface represents a component which
    /// is responsible for deciding whether a Semantic SQL-Injection analysis should be executed.
    /// </summary>
    /// <remarks>
    /// Implementations of this interface should not produce any side-effects because
    /// the <see cref="DataflowContext"/> will be later on used for
    /// further analysis of potential findings.
    /// </remarks>
    public interface IExecuteSemanticAnalysisDecider
    {
        /// <summary>
        /// Determines whether an analysis should be executed.
        /// </summary>
        /// <param name="context">
        /// <see cref="DataflowContext"/> which will be evaluated.
        /// </param>
        /// <returns>
        /// <c>true</c> if analysis should run - <c>false</c> otherwise.
        /// </returns>
        bool ShouldExecute(ref DataflowContext context);
    }
}
