/*
 * Decides at a call site whether a sink call is an SSRF finding. It locates the URL argument named
 * by the rule's first parameter pattern and requires that argument to be a tracked object whose
 * top event has tag ranges in the trace map. It then records that trace for the parameter and lets
 * the injected URL evaluator judge the tag ranges.
 */
using System;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;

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

        public bool IsSatisfied(
            TriggerRule rule,
            ref DataFlowContext context,
            Tracking.TrackingContext tracking)
        {
            var pattern = GetParameterPattern(rule);
            if (pattern == null)
            {
                return false;
            }

            // The index in the rule is one-based, so a pattern index of 2 reads ParamArray[1].
            var parameterIndex = pattern.ParameterIndex - 1;

            if (context.ParamArray == null || context.ParamArray.Length <= parameterIndex)
            {
                return false;
            }

            var url = context.ParamArray[parameterIndex];
            if (url == null)
            {
                return false;
            }

            // Only objects already present in the trace map carry taint, so an untracked argument
            // is never reported.
            if (!_assessContext.TraceMap.TryGetValue(url, out var trace))
            {
                return false;
            }

            var evt = trace.TopEvent;
            if (evt == null || trace.TopEvent.TagRanges == null)
            {
                return false;
            }

            // The trace is attached to the parameter before the URL check, so it is recorded even
            // when IsUrlDangerous returns false.
            tracking.AddTraceForParameter(trace, parameterIndex);

            return _urlEvaluator.IsUrlDangerous(pattern, url, evt.TagRanges);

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
