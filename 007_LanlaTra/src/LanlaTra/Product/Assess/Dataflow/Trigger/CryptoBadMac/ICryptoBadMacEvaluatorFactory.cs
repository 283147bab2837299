using LanlaTra.Product.Assess.DataFlow.Trigger;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.CryptoBadMac
{
    /// <summary>
    /// Builds an evaluator for a method signature string.
    /// </summary>
    public interface ICryptoBadMacEvaluatorFactory
    {
        ITriggerEvaluator Create(string signature);
    }
}
