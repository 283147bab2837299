/*
 * Applies a StringBuilder length change to taint. Setting the length to 0 removes the builder from
 * the trace map; any other length cuts the existing tags down to the first newLength characters.
 */
using LanlaTra.Sensors;
using LanlaTra;
using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow
{
	public class StringBuilderSetLengthTraceCreator : ITraceCreator
	{
		public bool CreateTraces(
			ref DataFlowContext context,
			ref TrackingContext tracking,
			DataFlowRule rule,
			object target,
			IAssessContext assessContext,
			SensorsInitState sensorState)
		{
			var newLength = (int)context.ParamArray[0];
			if (newLength == 0)
			{
				assessContext.TraceMap.Remove(context.ThisObject);
			}
			else
			{
				TagRanges ranges = new TagRanges();
				ranges.Subset(tracking.PreviousTraces[0].TopEvent.TagRanges, 0, newLength);

				if (ranges.HasTags())
				{
					var snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context,
						rule.SigInfo,
						sensorState.EnablePropagatorStackTraces);

					snapshot.UpdateTracked(ref tracking);

					var evt = AssessEventFactory.CreateForPropagator(rule, snapshot, ranges, tracking.PreviousTraces, assessContext);
					// The event is appended to the existing trace in place. Because false is
					// always returned, no new trace replaces it in the map.
					tracking.PreviousTraces[0].Events.Add(evt);
				}
				else
				{
					assessContext.TraceMap.Remove(context.ThisObject);
				}
			}
			return false;
		}
	}
}
