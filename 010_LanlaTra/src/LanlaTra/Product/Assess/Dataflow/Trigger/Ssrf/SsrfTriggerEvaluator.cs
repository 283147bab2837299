/*
 * Decides at call time whether an intercepted method's URL argument triggers an SSRF finding. The
 * argument at the first pattern's one-based index must be non-null, must be present in the current
 * thread's trace map, and must carry tag ranges on its top event. Only then is the trace recorded
 * and the decision handed to the injected URL evaluator with those ranges.
 */
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Model.Trace;
using NLog;
using DalteNo.Logs;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Ssrf
{
    public class SsrfTriggerEvaluator : ITriggerEvaluator
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly ISsrfUrlEvaluator _urlEvaluator;

        public SsrfTriggerEvaluator(IThreadDataContainer threadDataContainer, ISsrfUrlEvaluator urlEvaluator)
        {
            _threadDataContainer = threadDataContainer;
            _urlEvaluator = urlEvaluator;
        }

        public bool IsSatisfied(TriggerRule rule, ref DataflowContext context, TrackingContext tracking)
        {
            var pattern = GetParameterPattern(rule);
            if (pattern == null)
            {
                return false;
            }

            // Converts the one-based ParameterIndex to an array index. With ParameterIndex 3 and
            // only two arguments, index 2 fails the length check and the rule is not satisfied.
            var parameterIndex = pattern.ParameterIndex - 1;

            if (context.ParamArray == null || context.ParamArray.Length <= parameterIndex)
            {
                return false;
            }

            var argumentValue = context.ParamArray[parameterIndex];
            if (argumentValue == null)
            {
                return false;
            }

            AssessTrace assessTrace = null;
            var traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;
            // With no trace map, the lookup is skipped and assessTrace stays null, so the
            // tag-range check below returns false.
            if (traceMap != null && !traceMap.TryGetValue(argumentValue, out assessTrace))
            {
                return false;
            }

            var trace = assessTrace?.TopEvent ?? null;
            if (trace?.TagRanges == null)
            {
                return false;
            }

            // The trace is recorded against the parameter before the URL check, so it is added
            // even when the evaluator then returns false.
            tracking.AddTraceForParameter(assessTrace, parameterIndex);

            return _urlEvaluator.IsUrlDangerous(pattern, argumentValue, trace.TagRanges);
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
