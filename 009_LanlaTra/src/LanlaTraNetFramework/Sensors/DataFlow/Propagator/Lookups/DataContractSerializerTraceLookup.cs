/*
 * Finds the earlier traces feeding a DataContractSerializer initialization: a trace on the first
 * argument maps to parameter 0, and a trace on any of the serializer's known types maps to
 * collection parameter 1 at that type's position. The TrackingContext is created only when a trace
 * is found, so the result is null if nothing is tracked.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow.Propagator.Lookups
{
	public class DataContractSerializerTraceLookup : ITraceLookup
	{
		public const string Signature = "void System.Runtime.Serialization.DataContractSerializer.Initialize(System.Type,System.Collections.Generic.IEnumerable<System.Type>,System.Int32,System.Boolean,System.Boolean,System.Runtime.Serialization.IDataContractSurrogate,System.Runtime.Serialization.DataContractResolver,System.Boolean)";
		private readonly IAssessContext assess;

		public DataContractSerializerTraceLookup(IAssessContext assessContext)
		{
			assess = assessContext;
		}

		public TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
		{
			TrackingContext ret = null;
			if (assess.TraceMap.TryGetValue(context.ParamArray[0], out AssessTrace arg0Trace))
			{
				ret = new TrackingContext();
				ret.AddTraceForParameter(arg0Trace, 0);
			}

			// If the instance isn't a DataContractSerializer, only the first-argument trace, or
			// null, is returned.
			if (!(context.ThisObject is DataContractSerializer serializer))
			{
				return ret;
			}

			// With known types A, B, C and only B traced, this adds one entry: collection
			// parameter 1, index 1.
			for (int index = 0; index < serializer.KnownTypes.Count; index++)
			{
				Type testType = serializer.KnownTypes[index];
				if (!assess.TraceMap.TryGetValue(testType, out AssessTrace trace))
				{
					continue;
				}

				if (ret == null)
				{
					ret = new TrackingContext();
				}

				ret.AddTraceForCollectionParameter(1, trace, index);
			}

			return ret;
		}
	}
}
