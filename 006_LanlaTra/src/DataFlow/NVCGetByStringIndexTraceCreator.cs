/*
 * Propagates taint from a name-value collection lookup by string key. It then gives the new top
 * event the source type of the event beneath it and uses the key as its source name.
 */
using LanlaTra.Sensors;
using LanlaTra;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow
{
	public class NVCGetByStringIndexTraceCreator : ITraceCreator
	{
		public bool CreateTraces(
			ref DataFlowContext context,
			ref TrackingContext tracking,
			DataFlowRule rule,
			object target,
			IAssessContext assessContext,
			SensorsInitState sensorState)
		{
			var newTrace = NormalTraceCreator.CreateTraceIfCommandHasTags(ref context, ref tracking, rule, assessContext, sensorState);
			// A trace with only one event has no earlier event to copy the source type from, so it
			// is not used.
			if (newTrace != null && newTrace.Events.Count > 1)
			{
				var topEvent = newTrace.TopEvent;
				var lastSourceEvent = newTrace.Events[newTrace.Events.Count - 2];
				var name = context.ParamArray[0] as string;

				topEvent.InputOriginSourceType = lastSourceEvent.InputOriginSourceType;
				topEvent.InputOriginSourceName = name;

				// For HttpHeader sources, CROSS_SITE tags survive only for the exact,
				// case-sensitive key "Referer"; a "User-Agent" lookup loses them.
				if (lastSourceEvent.InputOriginSourceType == InputOriginSourceType.HttpHeader && name != "Referer")
					topEvent.TagRanges.TagRangeList.RemoveAll(tr => tr.Tag == "CROSS_SITE");

				tracking.NewTrace = newTrace;
				return true;
			}
			return false;
		}
	}
}
