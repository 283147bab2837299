namespace LanlaTra.Plugins.Rasp.Rules
{
    /// <summary>
    /// A rule object that evaluates inputs with a SignatureEvaluator
    /// </summary>
    public abstract class SignatureEvaluatorBasedRule : RaspRule
    {
        public abstract SignatureEvaluator Evaluator { get; }
    }
}
