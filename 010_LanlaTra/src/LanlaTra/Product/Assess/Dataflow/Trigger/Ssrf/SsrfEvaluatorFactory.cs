/*
 * Picks which SSRF trigger evaluator a rule gets, based on the declared type of the parameter its
 * first pattern points at. Three SsrfTriggerEvaluator instances are built once, one per URL
 * evaluator and all sharing the thread data container. The same instances are handed out for every
 * matching rule, so they hold no per-rule state; the rule itself arrives later in IsSatisfied. A
 * rule that cannot be matched, or whose inspection throws, gets the never-satisfied evaluator
 * instead.
 */
using System;
using LanlaTra.Instrumentation.Policy.Dataflow;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Ssrf
{
    public class SsrfEvaluatorFactory : ISsrfEvaluatorFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SsrfEvaluatorFactory));

        private readonly ITriggerEvaluator _objectUrlSsrfEvaluator;
        private readonly ITriggerEvaluator _stringUrlSsrfEvaluator;
        private readonly ITriggerEvaluator _uriUrlSsrfEvaluator;
        private readonly ITriggerEvaluator _neverSatisfiedTriggerEvaluator;

        public SsrfEvaluatorFactory(IThreadDataContainer threadDataContainer,
                                    ObjectUrlEvaluator objectUrlEvaluator,
                                    StringUrlEvaluator stringUrlEvaluator,
                                    UriUrlEvaluator uriUrlEvaluator)
        {
            _objectUrlSsrfEvaluator = new SsrfTriggerEvaluator(threadDataContainer, objectUrlEvaluator);
            _stringUrlSsrfEvaluator = new SsrfTriggerEvaluator(threadDataContainer, stringUrlEvaluator);
            _uriUrlSsrfEvaluator = new SsrfTriggerEvaluator(threadDataContainer, uriUrlEvaluator);
            _neverSatisfiedTriggerEvaluator = new NeverSatisfiedTriggerEvaluator();
        }

        public ITriggerEvaluator Create(TriggerRule rule)
        {
            // Exceptions from inspecting the rule, such as a null SigInfo, are logged and mapped
            // to the never-satisfied evaluator rather than escaping.
            try
            {
                return CreateEvaluator(rule);
            }
            catch (Exception e)
            {
                var msg = "Exception creating SSRF Evaluator for method:" + rule.MethodSignature + ".";
                Logger.Error(e, msg);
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

            // ParameterIndex is one-based, so a value of 2 selects ParameterTypes[1]. A value of 0
            // gives -1, which passes the bound check and then throws on the array access, landing
            // in Create's catch.
            var parameterIndex = pattern.ParameterIndex - 1;
            if (parameterIndex >= rule.SigInfo.ParameterTypes.Length)
            {
                Logger.Error($"Rule pattern parameter index:'{parameterIndex}' does not match number of parameters:{rule.MethodSignature}");
                return _neverSatisfiedTriggerEvaluator;
            }

            var paramType = rule.SigInfo.ParameterTypes[parameterIndex];

            // Type names must match exactly. Any other name, for example System.Object, falls
            // through to the evaluator that converts the argument with ToString.
            if (paramType == "System.String")
            {
                return _stringUrlSsrfEvaluator;
            }
            else if (paramType == "System.Uri")
            {
                return _uriUrlSsrfEvaluator;
            }

            return _objectUrlSsrfEvaluator;
        }

        /// <summary>
        /// Only the first pattern is used, the same choice SsrfTriggerEvaluator makes, so the type
        /// checked here belongs to the argument that will be evaluated.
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
