/*
 * Decides whether a call matching an SSRF trigger rule passes a dangerous URL. It takes the rule's
 * first parameter pattern and picks the matching call argument. That argument must have a trace
 * with tag ranges in the shared assess context. The trace is then recorded on the tracking
 * context, and the argument and its ranges go to the injected URL evaluator for the verdict.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using System;
using DalteNo.Assess;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf
{
    public class SsrfTriggerEvaluator : ITriggerEvaluator
    {
        private readonly IAssessContext _assessContext;
        private readonly ISsrfUrlEvaluator _urlEvaluator;

        public SsrfTriggerEvaluator(IAssessContext assessContext, ISsrfUrlEvaluator urlEvaluator)
        {
            _assessContext = assessContext;
            _urlEvaluator = urlEvaluator;
        }

        /// <summary>
        /// Returns false at the first missing piece: pattern, argument array, in-range index,
        /// non-null argument, trace, or top-event tag ranges. Only an argument that has a trace
        /// ever reaches the URL evaluator.
        /// </summary>
        public bool IsSatisfied(TriggerRule rule, ref DataFlowContext context, TrackingContext tracking)
        {
            var parameterPattern = GetParameterPattern(rule);
            if (parameterPattern == null)
            {
                return false;
            }

            // ParameterIndex counts from 1: a pattern index of 1 selects ParamArray[0], while an
            // index of 0 gives -1 and is rejected on the next line.
            var adjustedIndex = parameterPattern.ParameterIndex - 1;
            if (context.ParamArray == null || adjustedIndex < 0 || context.ParamArray.Length <= adjustedIndex)
            {
                return false;
            }
            var parameter = context.ParamArray[adjustedIndex];
            if (parameter == null)
            {
                return false;
            }

            //Check that the target was marked as coming from untrusted input
            if (!_assessContext.TraceMap.TryGetValue(parameter, out var trace))
            {
                return false;
            }

            var topEvent = trace.TopEvent;
            if (topEvent?.TagRanges == null)
            {
                return false;
            }

            // The trace is recorded before the URL check, so it stays on the tracking context even
            // when the URL is judged not dangerous.
            tracking.AddTraceForParameter(trace, adjustedIndex);
            return _urlEvaluator.IsUrlDangerous(parameterPattern, parameter, topEvent.TagRanges);
        }

        /// <summary>
        /// Only the first entry of Parameters is used; any further entries are ignored.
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
