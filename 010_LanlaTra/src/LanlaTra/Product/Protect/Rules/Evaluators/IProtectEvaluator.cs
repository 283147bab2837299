namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    /// <summary>
    /// Represents a primitive evaluation mechanism that detects a particular condition in a string.
    /// </summary>
    public interface IProtectEvaluator
    {
        /// <summary>
        /// Identifier under which this evaluator is registered and reported.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Returns true when the condition is found in value; details go into result, and the token
        /// lets a long scan stop early.
        /// </summary>
        bool Evaluate(string value, SignatureEvaluationResult result, System.Threading.CancellationToken cancelToken);
    }
}
