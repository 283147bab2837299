/*
 * Decides whether an SSRF trigger fires for one call. It reads the argument named by the rule's
 * first pattern, finds the taint trace for that argument, records the trace on the tracking
 * context, and lets the injected URL evaluator judge the value against the trace's tag ranges. A
 * missing pattern, argument, trace or tag ranges yields false.
 */
using NLog;
using System;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Ssrf
{
    public class SsrfTriggerEvaluator : ITriggerEvaluator
    {
        public SsrfTriggerEvaluator(IThreadDataContainer threadDataContainer, ISsrfUrlEvaluator urlEvaluator)
        {
            _threadDataContainer = threadDataContainer;
            _urlEvaluator = urlEvaluator;
        }

        public bool IsSatisfied(TriggerRule rule, ref DataFlowContext context, TrackingContext tracking)
        {
            var patternParameter = GetParameterPattern(rule);

            if (patternParameter == null)
            {
                return false;
            }

            // Pattern indexes are one-based: ParameterIndex 2 reads ParamArray[1], and a call with
            // only one argument returns false.
            var parameterIndex = patternParameter.ParameterIndex - 1;

            if (context.ParamArray == null || context.ParamArray.Length <= parameterIndex)
            {
                return false;
            }

            var urlObject = context.ParamArray[parameterIndex];

            if (urlObject is null)
            {
                return false;
            }

            // The argument may itself be a trace. Otherwise it is looked up in the current
            // thread's trace map, which is present only while an assess context exists.
            var stringTrace = urlObject as AssessTrace ??
                (_threadDataContainer.ThreadData.AssessContext?.TraceMap is ITraceMap traceMap &&
                  traceMap.TryGetValue(urlObject, out var mappedTrace) ? mappedTrace : null);

            var tagRanges = (stringTrace?.TopEvent is AssessEvent assessEvent) ? assessEvent.TagRanges : null;

            if (tagRanges == null)
            {
                return false;
            }

            // The trace is recorded before the verdict, so it stays attached even when the URL is
            // judged not dangerous.
            tracking.AddTraceForParameter(stringTrace, parameterIndex);

            return _urlEvaluator.IsUrlDangerous(patternParameter, urlObject, tagRanges);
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

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly ISsrfUrlEvaluator _urlEvaluator;
    }
}
