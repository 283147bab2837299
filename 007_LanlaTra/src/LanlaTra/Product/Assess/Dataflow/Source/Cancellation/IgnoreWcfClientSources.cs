using System;
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Source.Cancellation
{
    /// <summary>
    /// Cancels WCF requests that are being made by a client.  Note, this does not cancel
    /// WCF requests themselves.
    /// </summary>
    public class IgnoreWcfClientSources : ISourceCancelCondition
    {
        private readonly IStackTraceCache _stackTraceCache;

        public IgnoreWcfClientSources(IStackTraceCache stackTraceCache)
        {
            _stackTraceCache = stackTraceCache;
        }

        /// <summary>
        /// Evaluates if a source should be canceled.
        /// 
        /// In general, we want to cancel "ToString()" sources that are a result of a
        /// WCF Request - we want to ignore the WCF client and just keep track of the WCF request.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool ShouldCancelSource(ref DataFlowContext context)
        {
            IReadOnlyList<string> stackTrace = context.GetStackTrace(_stackTraceCache);

            // The stack is scanned from the first entry onward, and whichever marker frame appears
            // first decides the result.
            for (int index = 0; index < stackTrace.Count; index++)
            {
                var currentFrame = stackTrace[index];

                // If we are still inside of the WCF client then we should cancel this source.
                if (currentFrame.EndsWith("System.ServiceModel.Channels.ServiceChannel.Call()"))
                {
                    return true;
                }
                // We have made it outside of the WCF client into some other code.
                // This means that there might not even be a WCF request - any source
                // we produce in this case should not be cancelled.
                else if(currentFrame.EndsWith("System.ServiceModel.Dispatcher.MessageRpc.Process()"))
                {
                    return false;
                }
            }

            // We made it through the entire stack trace without finding any evidence of a WCF
            // request.  Ensure we do not produce a source for this request since that could
            // potentially leak into some other unrelated request.

            return true;
        }
    }
}
