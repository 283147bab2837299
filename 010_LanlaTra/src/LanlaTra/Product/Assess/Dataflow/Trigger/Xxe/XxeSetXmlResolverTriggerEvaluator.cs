using System.Xml;
using LanlaTra.Instrumentation;
using LanlaTra.Model;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using TriggerRule = LanlaTra.Instrumentation.Policy.Dataflow.TriggerRule;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe
{
    /// <summary>
    /// Flags set_XmlResolver with a non-null resolver on an XmlTextReader that allows DTDs and is
    /// itself tracked as untrusted data.
    /// </summary>
    public class XxeSetXmlResolverTriggerEvaluator : ITriggerEvaluator
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public XxeSetXmlResolverTriggerEvaluator(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public bool IsSatisfied(TriggerRule rule, ref DataflowContext context, TrackingContext tracking)
        {
            // A null resolver turns off external entity resolution, so no finding is made.
            if (context.ParamArray.Length == 0 || context.ParamArray[0] == null)
            {
                return false;
            }

            if (!(context.ThisObject is XmlTextReader reader) || reader.DtdProcessing == DtdProcessing.Prohibit)
            {
                return false;
            }

            // Recording the reader's trace is what ties the finding back to the untrusted source.
            if (_threadDataContainer.ThreadData.AssessContext?.TraceMap is { } traceMap && traceMap.TryGetValue(reader, out var trace))
            {
                tracking.AddTraceForThis(trace);
                return true;
            }

            return false;
        }
    }
}
