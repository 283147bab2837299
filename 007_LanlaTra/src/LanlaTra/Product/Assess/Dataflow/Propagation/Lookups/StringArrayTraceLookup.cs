/*
 * Finds earlier traces like the plain lookup, but looks up each element of a string array argument
 * on its own. The receiver and non-array parameters are looked up directly. For a string[]
 * argument, each element found in the map is recorded with its parameter index and its position in
 * the array. The trace map is fetched once, and the method returns null when the map is missing or
 * nothing matches.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
namespace LanlaTra.Product.Assess.DataFlow.Propagation.Lookups
{
	public class StringArrayTraceLookup : ITraceLookup
	{
		public StringArrayTraceLookup(IThreadDataContainer threadDataContainer)
		{
			this._threadDataContainer = threadDataContainer;
		}

		public TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
		{
			TrackingContext trackingContext = null;
			ITraceMap traceMap = this._threadDataContainer.ThreadData.AssessContext?.TraceMap;
			if (traceMap == null)
			{
				return trackingContext;
			}
			for (int num = 0; num < sources.Length; num++)
			{
				DataPointer dataPointer = sources[num];
				if (dataPointer.Type == DataPointerType.ThisObject)
				{
					AssessTrace assessTrace;
					if (traceMap.TryGetValue(context.ThisObject, out assessTrace))
					{
						if (trackingContext == null)
						{
							trackingContext = new TrackingContext();
						}
						trackingContext.AddTraceForThis(assessTrace);
					}
				}
				else if (dataPointer.Type == DataPointerType.Parameter)
				{
					object obj = context.ParamArray[dataPointer.ParameterIndex];
					string[] array = obj as string[];
					// An argument that is not a string[], null included, falls back to a direct
					// lookup of the whole object.
					if (array == null)
					{
						AssessTrace assessTrace2;
						if (traceMap.TryGetValue(obj, out assessTrace2))
						{
							if (trackingContext == null)
							{
								trackingContext = new TrackingContext();
							}
							trackingContext.AddTraceForParameter(assessTrace2, dataPointer.ParameterIndex);
						}
					}
					else
					{
						// Example: for {"a", "b"} where only "b" is tracked, one entry is added
						// with element index 1.
						for (int i = 0; i < array.Length; i++)
						{
							string text = array[i];
							AssessTrace assessTrace3;
							if (traceMap.TryGetValue(text, out assessTrace3))
							{
								if (trackingContext == null)
								{
									trackingContext = new TrackingContext();
								}
								trackingContext.AddTraceForCollectionParameter(dataPointer.ParameterIndex, assessTrace3, i);
							}
						}
					}
				}
			}
			return trackingContext;
		}

		private readonly IThreadDataContainer _threadDataContainer;
	}
}
