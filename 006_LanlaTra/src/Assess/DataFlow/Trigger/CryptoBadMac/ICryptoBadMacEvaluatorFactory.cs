/*
 * Contract for creating the trigger evaluator for a given method signature.
 */
using DalteNo;
using DalteNo.Logs;
using LanlaTra.Policy;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.CryptoBadMac
{
    public interface ICryptoBadMacEvaluatorFactory
    {
        ITriggerEvaluator Create(string signature);
    }
}
