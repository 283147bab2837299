/*
 * Contract for creating the trigger evaluator used for a given method signature.
 */
using DalteNo;
using DalteNo.Logs;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.CryptoBadCiphers
{
    public interface ICryptoBadCiphersEvaluatorFactory
    {
        ITriggerEvaluator Create(string signature);
    }
}
