using DalteNo.Policy.Dataflow;

namespace LanlaTra.Sensors.DataFlow.Source
{
    /// <summary>
    /// Cancels the source unless a WCF service dispatch frame is found on the stack before any
    /// client call frame.
    /// </summary>
    public class IgnoreWcfClientSources : ISourceCancelCondition
    {
        public bool ShouldCancelSource(SourceRule rule, ref DataFlowContext context)
        {
            bool wcfServiceFound = false;
            // Check for ServiceChannel.Call or MessageRpc.Process in the stack trace to tell a client from a service
            for (int i = 0; i < context.StackTrace.Length; i++)
            {
                string stackFrame = context.StackTrace[i];
                if (stackFrame.EndsWith("System.ServiceModel.Channels.ServiceChannel.Call()"))
                {
                    // we are in a WCF client
                    wcfServiceFound = false;
                    break;
                }
                else if (stackFrame.EndsWith("System.ServiceModel.Dispatcher.MessageRpc.Process()"))
                {
                    // it seems we are getting a WCF Service request
                    // because MessageRPC is used to process the request
                    wcfServiceFound = true;
                    break;
                }
            }

            return !wcfServiceFound;
        }
    }
}
