/*
 * Propagates taint from a split string to each returned piece. Pieces are located in the original
 * string in order, and each piece takes the slice of the original's tag ranges at its position. A
 * piece gets its own propagator event and trace only when a tag remains, and the method returns
 * true if at least one piece got a trace.
 */
using System;
using LanlaTra.Sensors;
using LanlaTra;
using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow
{
	public class StringSplitTraceCreator : ITraceCreator
	{
		public bool CreateTraces(
			ref DataFlowContext context,
			ref TrackingContext tracking,
			DataFlowRule rule,
			object target,
			IAssessContext assessContext,
			SensorsInitState sensorState)
		{
			bool result = false;

			var returnArray = target as string[];
			var thisString = context.ThisObject as string;
			var previousTrace = tracking.PreviousTraces[0];
			TagRanges previousTagRanges;
			var thisObjectClrObject = SnapshotCreator.Instance.CreateObject(context.ThisObject, rule.SigInfo.ClassType);
			thisObjectClrObject.Tracked = true;

			var paramData = SnapshotCreator.Instance.CreateArgs(context.ParamArray, rule.SigInfo.ParameterTypes);

			int indexOfString = 0;
			for (int i = 0; i < returnArray.Length; ++i)
			{
				var returnValue = returnArray[i];
				if (returnValue == null || returnValue.Length <= 0)
					continue;

				// Searching from the end of the last match maps repeated pieces to successive
				// positions: when "a,b,a" is split on ',', the pieces are found at 0, 2 and 4.
				var foundIndex = thisString.IndexOf(returnValue, indexOfString, StringComparison.Ordinal);
				if (foundIndex == -1)
					continue;

				previousTagRanges = previousTrace.TopEvent.TagRanges;
				var tagRanges = new TagRanges();
				tagRanges.Subset(previousTagRanges, foundIndex, returnValue.Length);

				if (tagRanges.HasTags())
				{
					var returnClrObject = SnapshotCreator.Instance.CreateObject(returnValue);
					returnClrObject.Tracked = true;

					var snapshot = new MethodSnapshot(
						thisObjectClrObject,
						paramData,
						returnClrObject,
						context.TimeUtcTicks,
						sensorState.EnablePropagatorStackTraces ? context.StackTrace : null);

					var propagatorEvent = AssessEventFactory.CreateForPropagator(rule, snapshot, tagRanges, tracking.PreviousTraces, assessContext);
					var newTrace = new AssessTrace(tracking.PreviousTraces, propagatorEvent);
					tracking.AddTraceForMultipleTargetPropagator(returnValue, newTrace);
					result = true;
				}
				// The search position advances even for untagged pieces; a piece that was not
				// found leaves it unchanged.
				indexOfString = foundIndex + returnValue.Length;
			}
			return result;
		}
	}
}
