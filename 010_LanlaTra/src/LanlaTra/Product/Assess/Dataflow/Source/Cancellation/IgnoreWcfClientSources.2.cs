/*
 * Cancels a source unless the call stack shows WCF server-side message dispatch, judged by the
 * first of two WCF frames found.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Source.Cancellation
{
    public class IgnoreWcfClientSources : ISourceCancelCondition
    {
        private readonly IStackTraceCache _stackTraceCache;

        public IgnoreWcfClientSources(IStackTraceCache stackTraceCache)
        {
            _stackTraceCache = stackTraceCache;
        }

        public bool ShouldCancelSource(ref DataFlowContext context)
        {
            var stackTrace = context.GetStackTrace(_stackTraceCache);

            // Frames are checked in list order and the first match decides: a service channel call
            // frame cancels and a dispatcher process frame keeps the source. If neither frame
            // appears, including on an empty stack, the source is cancelled.
            for (int i = 0; i < stackTrace.Count; i++)
            {
                var currentStackMethod = stackTrace[i];

                if (currentStackMethod.EndsWith("System.ServiceModel.Channels.ServiceChannel.Call()"))
                {
                    return true;
                }

                if (currentStackMethod.EndsWith("System.ServiceModel.Dispatcher.MessageRpc.Process()"))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
