/*
 * Picks the SSRF trigger evaluator for a rule from the declared type of the parameter that the
 * rule's first pattern targets. String and Uri parameters get their own evaluators, and any other
 * type gets the object evaluator. A rule with no pattern, or one whose pattern points past the
 * parameter list, gets the never-satisfied evaluator. Create wraps CreateEvaluator so that any
 * exception is logged with the method signature and also yields the never-satisfied evaluator
 * instead of escaping to the caller.
 */
using NLog;
using System;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Policy.DataFlow;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Ssrf
{
    public class SsrfEvaluatorFactory : ISsrfEvaluatorFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SsrfEvaluatorFactory");

        private readonly ITriggerEvaluator _objectUrlSsrfEvaluator;
        private readonly ITriggerEvaluator _stringUrlSsrfEvaluator;
        private readonly ITriggerEvaluator _uriUrlSsrfEvaluator;
        private readonly ITriggerEvaluator _neverSatisfiedTriggerEvaluator;

        public ITriggerEvaluator Create(TriggerRule rule)
        {
            try
            {
                return CreateEvaluator(rule);
            }
            catch (Exception exception)
            {
                var message = "Exception creating SSRF Evaluator for method:" + rule.MethodSignature + ".";
                Logger.Error(exception, message);
            }

            return _neverSatisfiedTriggerEvaluator;
        }

        private ITriggerEvaluator CreateEvaluator(TriggerRule rule)
        {
            var patternParameter = GetParameterPattern(rule);
            if (patternParameter == null)
            {
                var message = "Failed to find ObjectPattern for parameters for SSRF rule method:" + rule.MethodSignature;
                Logger.Error(message);
                return _neverSatisfiedTriggerEvaluator;
            }

            // ParameterIndex is one-based, so a pattern index of 1 selects ParameterTypes[0].
            var patternIndex = patternParameter.ParameterIndex - 1;
            if (patternIndex >= rule.SigInfo.ParameterTypes.Length)
            {
                Logger.Error($@"Rule pattern parameter index:'{patternIndex}' does not match number of parameters:{rule.MethodSignature}");
                return _neverSatisfiedTriggerEvaluator;
            }

            var targetType = rule.SigInfo.ParameterTypes[patternIndex];

            // Type names are compared as exact full names, so any other type, including a derived
            // one, falls through to the object evaluator.
            if (targetType == "System.String")
            {
                return _stringUrlSsrfEvaluator;
            }

            if (targetType == "System.Uri")
            {
                return _uriUrlSsrfEvaluator;
            }

            return _objectUrlSsrfEvaluator;
        }

        /// <summary>
        /// Only the first pattern is used; a null or empty array gives null.
        /// </summary>
        private ObjectPattern GetParameterPattern(TriggerRule rule)
        {
            if (rule.Parameters == null)
            {
                return null;
            }

            if (rule.Parameters.Length == 0)
            {
                return null;
            }

            return rule.Parameters[0];
        }
    }
}
