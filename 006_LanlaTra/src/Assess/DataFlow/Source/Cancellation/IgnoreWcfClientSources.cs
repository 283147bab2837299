/*
 * Decides whether to drop a source by reading the current stack frame by frame, in the order
 * GetStackTrace returns them. The first matching frame decides. A WCF client channel call cancels
 * the source, the WCF dispatcher processing step keeps it, and a stack with neither frame also
 * cancels.
 */
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Cancellation
{
    public class IgnoreWcfClientSources : ISourceCancelCondition
    {
        private readonly IStackTraceCache _stackTraceCache;

        public IgnoreWcfClientSources(IStackTraceCache stackTraceCache)
        {
            this._stackTraceCache = stackTraceCache;
        }

        public bool ShouldCancelSource(ref DataFlowContext context)
        {
            foreach (string step in context.GetStackTrace(this._stackTraceCache))
            {
                if (step.EndsWith("System.ServiceModel.Channels.ServiceChannel.Call()"))
                {
                    return true;
                }
                if (step.EndsWith("System.ServiceModel.Dispatcher.MessageRpc.Process()"))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
