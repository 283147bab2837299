/*
 * Propagates taint normally, but when the rule's command yields no tags the target is removed from
 * the trace map so it no longer carries an older trace. Returning false in that case skips the map
 * update.
 */
using System.Collections.Generic;
using LanlaTra.Sensors;
using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow
{
	public class RemoveUntaggedTargetTraceCreator : ITraceCreator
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
			if (newTrace == null)
			{
				assessContext.TraceMap.Remove(target);
			}
			else
			{
				tracking.NewTrace = newTrace;
				return true;
			}
			return false;
		}
	}
}
