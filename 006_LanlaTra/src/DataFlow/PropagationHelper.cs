/*
 * Shared helpers for propagation: replacing a target's entry in the trace map, and checking
 * previous traces against a 100-event limit.
 */
using System.Collections.Generic;
using LanlaTra.Sensors;
using LanlaTra;
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.TagCommands;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;


namespace LanlaTra.DataFlow
{
	public static class PropagationHelper
	{
		public static readonly int EventLimit = 100;

		/// <summary>
		/// Removes any existing entry first, so the target ends up mapped to exactly the new trace.
		/// </summary>
		public static void AddOrReplaceNewTrace(TraceMap traceMap, object target, AssessTrace trace)
		{
			AssessTrace storedTrace;
			if (traceMap.TryGetValue(target, out storedTrace))
			{
				traceMap.Remove(target);
			} 
			traceMap.Add(target, trace);
		}

		/// <summary>
		/// Returns false as soon as any trace has 100 or more events (99 passes, 100 fails); an
		/// empty list gives true.
		/// </summary>
		public static bool DoPreviousTracesHaveLessThanEventLimit(List<AssessTrace> previousTraces)
		{
			for (int i = 0; i < previousTraces.Count; ++i)
			{
				if (previousTraces[i].Events.Count >= EventLimit)
					return false;

			}
			return true;
		}
	}
}
