/*
 * Cancels a source unless the stack shows a WCF service dispatch. Frames are scanned from index 0,
 * and the first ServiceChannel.Call() or MessageRpc.Process() frame decides the result; if neither
 * frame is present, the source is cancelled.
 */
using DalteNo.Policy;
using LanlaTra.Model;

namespace LanlaTra.DataFlow
{
	public class IgnoreWcfClientSources : ISourceCancelCondition
    {
        public bool ShouldCancelSource(SourceRule rule, ref DataFlowContext context)
        {
			string stackTrace;
			bool isWcfHost = false;
			for (int i = 0; i < context.StackTrace.Length; ++i)
			{
				stackTrace = context.StackTrace[i];
				if (stackTrace.EndsWith("System.ServiceModel.Channels.ServiceChannel.Call()"))
				{
					isWcfHost = false;
					break;
				}
				if (stackTrace.EndsWith("System.ServiceModel.Dispatcher.MessageRpc.Process()"))
				{
					isWcfHost = true;
					break;
				}
			}
			return !isWcfHost;
		}
	}
}
