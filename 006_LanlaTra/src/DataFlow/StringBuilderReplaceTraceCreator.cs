/*
 * Handles taint for a StringBuilder replace call. When the argument at index 1 is tracked, new
 * ranges are built from its tags, plus the builder's own tags if the builder is also tracked, and
 * a propagator event becomes the new trace. When only the builder is tracked, the ranges are
 * recomputed without incoming tags, and the builder is removed from the trace map if none remain.
 * That second path never creates a trace.
 */
using LanlaTra.Sensors;
using LanlaTra;
using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Model.TagCommands;
using LanlaTra.Sensors;
using DalteNo.Utilities;

namespace LanlaTra.DataFlow
{
	public class StringBuilderReplaceTraceCreator : ITraceCreator
	{
		public bool CreateTraces(
			ref DataFlowContext context,
			ref TrackingContext tracking,
			DataFlowRule rule,
			object target,
			IAssessContext assessContext,
			SensorsInitState sensorState)
		{
			if (tracking.IsParameterTracked(1))
			{
				var previousTagRanges = tracking.PreviousTraces[0].TopEvent?.TagRanges;
				if (previousTagRanges == null) { return false; }
				TagRanges copyTagRanges = null;
				// PreviousTraces[0] supplies the argument's ranges, so the builder's ranges are
				// read from the second entry only when both are tracked.
				if (tracking.ThisObjectTracked && tracking.PreviousTraces.Count > 1)
				{
					copyTagRanges = tracking.PreviousTraces[1].TopEvent?.TagRanges;
				}

				var original = context.Original as string;
				var tagRanges = Propagation.StringBuilderReplaceTagCommand(context.ThisObject, copyTagRanges, context.ParamArray, previousTagRanges, original);

				if (tagRanges.HasTags())
				{
					var snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context,
						rule.SigInfo,
						sensorState.EnablePropagatorStackTraces);

					snapshot.UpdateTracked(ref tracking);

					var evt = AssessEventFactory.CreateForPropagator(rule, snapshot, tagRanges, tracking.PreviousTraces, assessContext);
					tracking.NewTrace = new AssessTrace(tracking.PreviousTraces, evt);
					return true;
				}
			}
			else
			{
				if (tracking.ThisObjectTracked)
				{
					var original = context.Original as string;
					var trace = tracking.PreviousTraces[0];
					TagRanges outbound = Propagation.StringBuilderReplaceTagCommand(context.ThisObject, trace.TopEvent.TagRanges, context.ParamArray, null, original);
					if (!outbound.HasTags())
					{
						Logging.LogVerbose("StringBuilderReplace replace removed taint - removing object from trace");
						assessContext.TraceMap.Remove(context.ThisObject);
					}
				}
			}
			return false;
		}
	}
}
