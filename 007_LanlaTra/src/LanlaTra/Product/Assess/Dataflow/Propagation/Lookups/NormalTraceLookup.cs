/*
 * Finds earlier traces for a call's sources by looking up the receiver object, or each parameter
 * argument, directly in the current thread's trace map. Sources of any other pointer type are
 * ignored. Hits for the receiver and for parameters go into a single tracking context, which stays
 * null when nothing is found. StringBuilderTraceLookup overrides this method and calls it first.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
namespace LanlaTra.Product.Assess.DataFlow.Propagation.Lookups
{
	public class NormalTraceLookup : ITraceLookup
	{
		public NormalTraceLookup(IThreadDataContainer threadDataContainer)
		{
			this.ThreadDataContainer = threadDataContainer;
		}

		public virtual TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
		{
			TrackingContext trackingContext = null;
			for (int num = 0; num < sources.Length; num++)
			{
				// The map is fetched for each source; without an assess context every source is
				// skipped and null is returned.
				ITraceMap traceMap = this.ThreadDataContainer.ThreadData.AssessContext?.TraceMap;
				if (traceMap == null)
				{
					continue;
				}
				DataPointer dataPointer = sources[num];
				DataPointerType type = dataPointer.Type;
				AssessTrace assessTrace;
				if (type == DataPointerType.ThisObject)
				{
					if (traceMap.TryGetValue(context.ThisObject, out assessTrace))
					{
						if (trackingContext == null)
						{
							trackingContext = new TrackingContext();
						}
						trackingContext.AddTraceForThis(assessTrace);
					}
				}
				else if (type == DataPointerType.Parameter)
				{
					if (traceMap.TryGetValue(context.ParamArray[dataPointer.ParameterIndex], out assessTrace))
					{
						if (trackingContext == null)
						{
							trackingContext = new TrackingContext();
						}
						trackingContext.AddTraceForParameter(assessTrace, dataPointer.ParameterIndex);
					}
				}
			}
			return trackingContext;
		}

		protected readonly IThreadDataContainer ThreadDataContainer;
	}
}
