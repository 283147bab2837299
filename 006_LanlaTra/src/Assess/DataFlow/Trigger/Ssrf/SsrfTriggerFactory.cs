/*
 * Chooses an SSRF trigger evaluator for each trigger rule from the declared type of the parameter
 * the rule targets. String and Uri parameters get their own URL evaluators, and any other type
 * gets the object evaluator; all three share one assess context and are built once in the
 * constructor. A rule that cannot be resolved, or whose resolution throws, gets a never-satisfied
 * evaluator, and the reason is logged as an error.
 */
using DalteNo;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.Model;
using System;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf
{
    public class SsrfTriggerFactory
    {
        private readonly ITriggerEvaluator _objectUrlSsrfEvaluator;
        private readonly ITriggerEvaluator _stringUrlSsrfEvaluator;
        private readonly ITriggerEvaluator _uriUrlSsrfEvaluator;
        private readonly ITriggerEvaluator _neverSatisfiedTriggerEvaluator = new NeverSatisfiedTriggerEvaluator();

        public SsrfTriggerFactory(IAssessContext assessContext, ObjectUrlEvaluator objectUrlEvaluator,
            StringUrlEvaluator stringUrlEvaluator, UriUrlEvaluator uriUrlEvaluator)
        {
            _objectUrlSsrfEvaluator = new SsrfTriggerEvaluator(assessContext, objectUrlEvaluator);
            _stringUrlSsrfEvaluator = new SsrfTriggerEvaluator(assessContext, stringUrlEvaluator);
            _uriUrlSsrfEvaluator = new SsrfTriggerEvaluator(assessContext, uriUrlEvaluator);
        }

        /// <summary>
        /// Any exception from resolving the rule is logged and turned into the never-satisfied
        /// evaluator, so a bad rule disables its own trigger instead of failing the caller.
        /// </summary>
        public ITriggerEvaluator Create(TriggerRule rule)
        {
            try
            {
                return CreateEvaluator(rule);
            }
            catch (Exception ex)
            {
                Logging.LogError(()=>$"Exception creating SSRF Evaluator for method:{rule.MethodSignature}. Error:{ex}");
            }
            return _neverSatisfiedTriggerEvaluator;
        }

        private ITriggerEvaluator CreateEvaluator(TriggerRule rule)
        {
            var parameterPattern = GetParameterPattern(rule);
            if (parameterPattern == null)
            {
                Logging.LogError(()=>"Failed to find ObjectPattern for parameters for SSRF rule method:" + rule.MethodSignature);
                return _neverSatisfiedTriggerEvaluator;
            }
            // Uses the same 1-based index as the evaluator. A ParameterIndex of 0 gives -1, passes
            // this upper-bound check and makes the array read throw, which Create catches.
            var adjustedIndex = parameterPattern.ParameterIndex - 1;
            if (adjustedIndex >= rule.SigInfo.ParameterTypes.Length)
            {
                Logging.LogError(()=>$"Rule pattern parameter index:'{adjustedIndex}' does not match number of parameters:{rule.MethodSignature}");
                return _neverSatisfiedTriggerEvaluator;
            }
            var parameterType = rule.SigInfo.ParameterTypes[adjustedIndex];
            // Matching is on exact full type names from the signature, so for example
            // System.Object falls to the object evaluator, which compares the argument's ToString
            // text.
            switch (parameterType)
            {
                case "System.String":
                    return _stringUrlSsrfEvaluator;
                case "System.Uri":
                    return _uriUrlSsrfEvaluator;
                default:
                    return _objectUrlSsrfEvaluator;
            }
        }
        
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
