/*
 * Decides from the call stack whether a source should be dropped, walking frames from index 0 and
 * letting the first recognised frame decide. A frame ending in the ServiceChannel.Call signature
 * cancels, and one ending in the MessageRpc.Process signature keeps the source.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Source.Cancellation
{
    public class IgnoreWcfClientSources : ISourceCancelCondition
    {
        private readonly IStackTraceCache _stackTraceCache;

        public IgnoreWcfClientSources(IStackTraceCache stackTraceCache)
        {
            _stackTraceCache = stackTraceCache;
        }

        public bool ShouldCancelSource(ref DataflowContext context)
        {
            IReadOnlyList<string> stackTrace = context.GetStackTrace(_stackTraceCache);

            int index = 0;
            while (index < stackTrace.Count)
            {
                string trace = stackTrace[index];
                if (trace.EndsWith("System.ServiceModel.Channels.ServiceChannel.Call()"))
                {
                    return true;
                }

                if (trace.EndsWith("System.ServiceModel.Dispatcher.MessageRpc.Process()"))
                {
                    return false;
                }

                index++;
            }

            // When neither frame appears, including an empty stack, the source is cancelled.
            return true;
        }
    }
}
