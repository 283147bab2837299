/*
 * Trigger evaluator contract with an extra check on a hash name and the created hash object, plus
 * a by-name cache query.
 */
using System.Security.Cryptography;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Trigger.CryptoBadMac
{
    /// <summary>
    /// Validates that the HashAlgorithm is Vulnerable.
    /// </summary>
    public interface IHashAlgorithmCreateTriggerEvaluator : ITriggerEvaluator
    {
        bool IsSatisfied(object hashName, object hashAlgorithm);
        bool IsCached(string hashName);
    }
}
