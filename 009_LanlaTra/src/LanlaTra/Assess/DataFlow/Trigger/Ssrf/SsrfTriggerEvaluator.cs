/*
 * Decides whether a call matches an SSRF trigger rule. It takes the rule's first pattern, picks
 * the argument that pattern names and looks that argument up in the assess context's trace map. It
 * then passes the argument, with the tag ranges of the trace's top event, to the injected URL
 * evaluator. A missing pattern, argument, trace or tag range at any step yields false.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf {
    public class SsrfTriggerEvaluator : ITriggerEvaluator {
        public SsrfTriggerEvaluator(IAssessContext assessContext, ISsrfUrlEvaluator urlEvaluator) {
            this.assessContext = assessContext;
            this.urlEvaluator = urlEvaluator;
        }

        public bool IsSatisfied(TriggerRule rule, ref DataFlowContext context, TrackingContext tracking) {
            var pattern = GetFirstMatchingPattern(rule);
            if (pattern == null) {
                return false;
            }

            // ParameterIndex is 1-based, so an index of 1 reads ParamArray[0].
            var argumentIndex = pattern.ParameterIndex - 1;
            if (context.ParamArray == null || context.ParamArray.Length <= argumentIndex) {
                return false;
            }

            var url = context.ParamArray[argumentIndex];
            if (url == null) {
                return false;
            }

            if (!assessContext.TraceMap.TryGetValue(url, out var trace)) {
                return false;
            }

            var runtimeEvent = trace.TopEvent;
            if (runtimeEvent?.TagRanges == null) {
                return false;
            }

            // The trace is recorded on the tracking context before the URL is judged, so it is
            // added whether or not the evaluator reports danger.
            tracking.AddTraceForParameter(trace, argumentIndex);
            return urlEvaluator.IsUrlDangerous(pattern, url, runtimeEvent.TagRanges);
        }

        private static ObjectPattern GetFirstMatchingPattern(TriggerRule rule) {
            if (rule.Parameters == null) {
                return null;
            }

            if (rule.Parameters.Length > 0) {
                return rule.Parameters[0];
            }

            return null;
        }

        private readonly IAssessContext assessContext;
        private readonly ISsrfUrlEvaluator urlEvaluator;
    }
}
