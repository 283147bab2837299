/*
 * Picks the SSRF trigger evaluator for a rule from the declared type of the parameter named in the
 * rule's first parameter pattern. Three SsrfTriggerEvaluator instances, wrapping the object,
 * string and Uri URL evaluators respectively, are built once and reused for every rule. A failure
 * along the way, thrown or detected, yields the NeverSatisfiedTriggerEvaluator fallback.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf;

public class SsrfEvaluatorFactory : ISsrfEvaluatorFactory
{
    private readonly ITriggerEvaluator _neverSatisfiedTriggerEvaluator = new NeverSatisfiedTriggerEvaluator();
    private readonly ITriggerEvaluator _objectUrlSsrfEvaluator;
    private readonly ITriggerEvaluator _stringUrlSsrfEvaluator;
    private readonly ITriggerEvaluator _uriUrlSsrfEvaluator;

    public SsrfEvaluatorFactory(IAssessContext assessContext,
                                ObjectUrlEvaluator objectUrlEvaluator,
                                StringUrlEvaluator stringUrlEvaluator,
                                UriUrlEvaluator uriUrlEvaluator)
    {
        _objectUrlSsrfEvaluator = new SsrfTriggerEvaluator(assessContext, objectUrlEvaluator);
        _stringUrlSsrfEvaluator = new SsrfTriggerEvaluator(assessContext, stringUrlEvaluator);
        _uriUrlSsrfEvaluator = new SsrfTriggerEvaluator(assessContext, uriUrlEvaluator);
    }

    public ITriggerEvaluator Create(TriggerRule rule)
    {
        // An exception from rule inspection is logged with the rule's method signature, and the
        // fallback is returned instead of letting the exception propagate.
        try
        {
            return CreateEvaluator(rule);
        }
        catch (Exception e)
        {
            var message = $"Exception creating SSRF Evaluator for method:{rule.MethodSignature}.";
            Logging.GlobalLogger.Error(e, message);
        }

        return _neverSatisfiedTriggerEvaluator;
    }

    private ITriggerEvaluator CreateEvaluator(TriggerRule rule)
    {
        var pattern = GetParameterPattern(rule);
        if (pattern == null)
        {
            Logging.GlobalLogger.Error($"Failed to find ObjectPattern for parameters for SSRF rule method:{rule.MethodSignature}");
            return _neverSatisfiedTriggerEvaluator;
        }

        // The pattern's ParameterIndex is treated as one-based: a value of 1 selects
        // ParameterTypes[0].
        var parameterIndex = pattern.ParameterIndex - 1;
        if (parameterIndex > rule.SigInfo.ParameterTypes.Length)
        {
            Logging.GlobalLogger.Error($"Rule pattern parameter index:'{parameterIndex}' does not match number of parameters:{rule.MethodSignature}");
            return _neverSatisfiedTriggerEvaluator;
        }

        // Matching is on the exact type name string. System.String and System.Uri get their own
        // evaluators, and every other type, including subclasses of Uri, uses the object
        // evaluator.
        switch (rule.SigInfo.ParameterTypes[parameterIndex])
        {
            case "System.String":
                return _stringUrlSsrfEvaluator;
            case "System.Uri":
                return _uriUrlSsrfEvaluator;
            default:
                return _objectUrlSsrfEvaluator;
        }
    }

    /// <summary>
    /// Only the first pattern counts; a null or empty Parameters array gives null, which
    /// CreateEvaluator treats as a failed rule.
    /// </summary>
    private ObjectPattern GetParameterPattern(TriggerRule rule)
    {
        if (rule.Parameters == null)
            return null;

        if (rule.Parameters.Length == 0)
            return null;

        return rule.Parameters[0];
    }
}
