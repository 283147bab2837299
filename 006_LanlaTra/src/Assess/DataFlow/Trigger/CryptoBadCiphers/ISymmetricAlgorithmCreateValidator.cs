/*
 * Trigger evaluator contract with an extra check on an algorithm name and the object that was
 * created, plus a by-name cache query.
 */
using System.Security.Cryptography;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Trigger.CryptoBadCiphers
{
    /// <summary>
    /// Validates that the SymmetricAlgorithm is Vulnerable.
    /// </summary>
    public interface ISymmetricAlgorithmCreateValidator : ITriggerEvaluator
    {
        /// <summary>
        /// Both arguments are typed as object, so implementations must check their runtime types.
        /// </summary>
        bool IsSatisfied(object algName, object symmetricAlgorithm);
        bool IsCached(string algName);
    }
}
