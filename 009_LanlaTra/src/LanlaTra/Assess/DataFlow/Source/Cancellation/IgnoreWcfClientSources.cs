/*
 * Cancels a source unless the call stack shows it running inside WCF service dispatch rather than
 * inside a client call.
 */
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Source.Cancellation
{
    public class IgnoreWcfClientSources : ISourceCancelCondition
    {

        private readonly IStackTraceCache stackTraceCache;
        public IgnoreWcfClientSources(IStackTraceCache stackTraceCache)
        {
            this.stackTraceCache = stackTraceCache;
        }

        public bool ShouldCancelSource(ref DataFlowContext context)
        {
            var trace = context.GetStackTrace(stackTraceCache);

            // Frames are scanned in order and the first match decides: a client Call frame cancels
            // the source, a dispatcher Process frame keeps it.
            for (var i = 0; i < trace.Length; i++)
            {
                var line = trace[i];
                if (line.EndsWith("System.ServiceModel.Channels.ServiceChannel.Call()"))
                {
                    return true;
                }
                if (line.EndsWith("System.ServiceModel.Dispatcher.MessageRpc.Process()"))
                {
                    return false;
                }
            }
            // With neither frame on the stack, the source is cancelled as well.
            return true;
        }
    }
}
