/*
 * Chooses an SSRF evaluator for each trigger rule from the declared type of its URL parameter. The
 * constructor builds three SsrfTriggerEvaluator instances once, for object, string and Uri URLs,
 * and every rule that resolves to a type gets one of these shared instances. Rules that cannot be
 * resolved get a never-satisfied evaluator instead.
 */
using System;
using DalteNo.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Trigger.Ssrf;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf {
    public class SsrfTriggerFactory {
        private readonly ITriggerEvaluator objectUrlTriggerProcessor;
        private readonly ITriggerEvaluator urlStringTriggerProcessor;
        private readonly ITriggerEvaluator urlUriTriggerProcessor;
        private readonly ITriggerEvaluator neverSatisfiedTriggerEvaluator = new NeverSatisfiedTriggerEvaluator();

        public SsrfTriggerFactory(Sensors.Model.IAssessContext assessContext, ObjectUrlEvaluator objectUrlEvaluator, StringUrlEvaluator stringUrlEvaluator, UriUrlEvaluator uriUrlEvaluator) {
            objectUrlTriggerProcessor = new SsrfTriggerEvaluator(assessContext, objectUrlEvaluator);
            urlStringTriggerProcessor = new SsrfTriggerEvaluator(assessContext, stringUrlEvaluator);
            urlUriTriggerProcessor = new SsrfTriggerEvaluator(assessContext, uriUrlEvaluator);
        }

        /// <summary>
        /// Any exception during selection, such as a NullReferenceException from a rule with null
        /// SigInfo, is logged with the rule's method signature and turns into the never-satisfied
        /// evaluator.
        /// </summary>
        public ITriggerEvaluator Create(TriggerRule rule) {
            try {
                return CreateSsrfTriggerProcessor(rule);
            }
            catch (Exception ex) {
                DalteNo.Logs.Logging.LogError(() => $"Exception creating SSRF Evaluator for method:{rule.MethodSignature}. Error:{ex}");
            }
            return neverSatisfiedTriggerEvaluator;
        }

        private ITriggerEvaluator CreateSsrfTriggerProcessor(TriggerRule rule) {
            var pattern = GetFirstMatchingPattern(rule);
            if (pattern == null) {
                DalteNo.Logs.Logging.LogError(() => "Failed to find ObjectPattern for parameters for SSRF rule method:" + rule.MethodSignature);
                return neverSatisfiedTriggerEvaluator;
            }

            // The pattern's 1-based index becomes 0-based here: ParameterIndex 2 on a method with
            // parameter types [System.Int32, System.String] gives index 1, which selects the
            // string evaluator.
            var parameterIndex = pattern.ParameterIndex - 1;
            var parameters = rule.SigInfo.ParameterTypes;
            if (parameterIndex >= rule.SigInfo.ParameterTypes.Length) {
                DalteNo.Logs.Logging.LogError(() => $"Rule pattern parameter index:'{parameterIndex}' does not match number of parameters:{rule.MethodSignature}");
                return neverSatisfiedTriggerEvaluator;
            }

            switch (parameters[parameterIndex]) {
                case "System.String":
                    return urlStringTriggerProcessor;
                case "System.Uri":
                    return urlUriTriggerProcessor;
            }

            // Any other declared type name, including a base or interface type, falls back to the
            // object evaluator, which converts the argument with ToString.
            return objectUrlTriggerProcessor;
        }

        private ObjectPattern GetFirstMatchingPattern(TriggerRule rule) {
            if (rule.Parameters == null) {
                return null;
            }

            if (rule.Parameters.Length > 0) {
                return rule.Parameters[0];
            }

            return null;
        }
    }
}
