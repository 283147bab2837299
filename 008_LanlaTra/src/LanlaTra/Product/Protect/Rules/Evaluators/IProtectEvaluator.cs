namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    using System.Threading;

    using LanlaTra.Product.Protect.Rules.CmdInjection;

    /// <summary>
    /// One signature check over an input value; several evaluators can fill the same result object.
    /// </summary>
    public interface IProtectEvaluator
    {
        /// <summary>
        /// Gets Id value of the evaluator.
        /// It is being used for the tracking of the evaluator which generated the result.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Receives input value and evaluates different vulnerabilities on the input.
        /// </summary>
        /// <param name="value">Input value.</param>
        /// <param name="result">Evaluation results.</param>
        /// <param name="cancelToken">Cancellation token.</param>
        bool Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken);
    }
}
