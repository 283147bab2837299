/*
 * Extends the plain lookup so that, once any source has a trace, the receiver's trace is added
 * too, even when no source pointed at the receiver.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
namespace LanlaTra.Product.Assess.DataFlow.Propagation.Lookups
{
	public class StringBuilderTraceLookup : NormalTraceLookup
	{
		public StringBuilderTraceLookup(IThreadDataContainer threadDataContainer) : base(threadDataContainer)
		{
		}

		public override TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
		{
			TrackingContext trackingContext = base.GetPreviousTraces(ref context, sources);
			if (trackingContext == null)
			{
				return null;
			}
			// Returning early when the receiver is already tracked keeps it from being added
			// twice.
			if (trackingContext.IsThisTracked())
			{
				return trackingContext;
			}
			ITraceMap traceMap = this.ThreadDataContainer.ThreadData.AssessContext?.TraceMap;
			AssessTrace assessTrace;
			if (traceMap != null && traceMap.TryGetValue(context.ThisObject, out assessTrace))
			{
				trackingContext.AddTraceForThis(assessTrace);
			}
			return trackingContext;
		}
	}
}
