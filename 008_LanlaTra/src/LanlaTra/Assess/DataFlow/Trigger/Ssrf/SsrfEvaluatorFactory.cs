/*
 * Picks which SSRF evaluator handles a trigger rule by looking at the declared type of the rule's
 * URL parameter, and falls back to an evaluator that is never satisfied when the rule is
 * malformed. Create wraps CreateEvaluator so that any exception is logged with the method
 * signature and still yields the never-satisfied evaluator. The parameter chosen comes from the
 * first ObjectPattern in the rule, the same pattern SsrfTriggerEvaluator reads when the call
 * happens.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf
{
    public class SsrfEvaluatorFactory : ISsrfEvaluatorFactory
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(SsrfEvaluatorFactory));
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
            catch (Exception e)
            {
                var message = "Exception creating SSRF Evaluator for method:" + rule.MethodSignature + ".";
                Logger.Error(e, message);
            }

            return _neverSatisfiedTriggerEvaluator;
        }

        private ITriggerEvaluator CreateEvaluator(TriggerRule rule)
        {
            var pattern = GetParameterPattern(rule);
            if (pattern == null)
            {
                Logger.Error("Failed to find ObjectPattern for parameters for SSRF rule method:" + rule.MethodSignature);
                return _neverSatisfiedTriggerEvaluator;
            }

            // ParameterIndex is one-based: a pattern index of 1 selects ParameterTypes[0].
            var parameterIndex = pattern.ParameterIndex - 1;

            if (parameterIndex >= rule.SigInfo.ParameterTypes.Length)
            {
                Logger.Error($"Rule pattern parameter index:'{parameterIndex}' does not match number of parameters:{rule.MethodSignature}");
                return _neverSatisfiedTriggerEvaluator;
            }

            var parameterType = rule.SigInfo.ParameterTypes[parameterIndex];
            // Type names are compared as exact strings, so any type other than System.String or
            // System.Uri, including derived types, goes to the object evaluator.
            if (parameterType == "System.String")
            {
                return _stringUrlSsrfEvaluator;
            }

            if (parameterType == "System.Uri")
            {
                return _uriUrlSsrfEvaluator;
            }

            return _objectUrlSsrfEvaluator;
        }

        /// <summary>
        /// Returns null for a missing or empty parameter list; the caller treats null as a
        /// malformed rule.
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
