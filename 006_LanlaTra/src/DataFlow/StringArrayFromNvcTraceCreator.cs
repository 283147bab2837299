/*
 * Propagates taint from a name-value collection into each string of a returned array, giving every
 * qualifying element its own propagator event and trace. The source name comes from the lookup
 * argument: either the string key itself or the key found at an integer index, depending on the
 * index type passed to the constructor. Header taint loses its CROSS_SITE tag unless the key is
 * Referer.
 */
using LanlaTra.Sensors;
using LanlaTra;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Model.TagCommands;
using LanlaTra.Sensors;
using System.Text.RegularExpressions;

namespace LanlaTra.DataFlow
{
	public class StringArrayFromNvcTraceCreator : ITraceCreator
	{
		private static readonly Regex _isNumeric = new Regex("^[0-9]+$", RegexOptions.Compiled);
		private readonly bool _byString;
		private readonly bool _byInt;

		/// <summary>
		/// Any index type other than System.String or System.Int32 sets neither flag, which leaves
		/// every source name null.
		/// </summary>
		public StringArrayFromNvcTraceCreator(string indexType)
		{
			_byString = indexType == "System.String";
			_byInt = indexType == "System.Int32";
		}

		public bool CreateTraces(
			ref DataFlowContext context,
			ref TrackingContext tracking,
			DataFlowRule rule,
			object target,
			IAssessContext assessContext,
			SensorsInitState sensorState)
		{
			bool result = false;
			// Only the first previous trace supplies the source type and tag ranges, although each
			// new trace links to all previous traces.
			var previousTrace = tracking.PreviousTraces[0];
			var previousEvent = previousTrace.TopEvent;
			bool isQueryString = previousEvent.InputOriginSourceType == InputOriginSourceType.QueryString;
			var thisObjectClrObject = SnapshotCreator.Instance.CreateObject(context.ThisObject, rule.SigInfo.ClassType);
			thisObjectClrObject.Tracked = true;

			var paramData = SnapshotCreator.Instance.CreateArgs(context.ParamArray, rule.SigInfo.ParameterTypes);

			var targetList = target as string[];
			foreach (var returnValue in targetList)
			{
				// Null and empty elements are skipped, as are all-digit values from query-string
				// sources; for example "42" is skipped but "42a" is kept.
				if (returnValue == null || returnValue.Length == 0 || (isQueryString && _isNumeric.IsMatch(returnValue)))
					continue;
				var tagRanges = Propagation.PropagatorCommand(rule.Command, assessContext.TraceMap, previousEvent.TagRanges, context.ThisObject, context.ParamArray, returnValue);
				if (!tagRanges.HasTags())
					continue;
				var returnClrObject = SnapshotCreator.Instance.CreateObject(returnValue);
				returnClrObject.Tracked = true;

				var snapshot = new MethodSnapshot(
					thisObjectClrObject,
					paramData,
					returnClrObject,
					context.TimeUtcTicks,
					sensorState.EnablePropagatorStackTraces ? context.StackTrace : null);

				var propagatorEvent = AssessEventFactory.CreateForPropagator(rule, snapshot, tagRanges, tracking.PreviousTraces, assessContext);
				propagatorEvent.InputOriginSourceType = previousEvent.InputOriginSourceType;

				string name = null;
				if (_byString && !_byInt)
				{
					name = context.ParamArray[0] as string;
				}
				else if (_byInt && !_byString)
				{
					// An Int32 index names the key at that position in the collection the method
					// was called on.
					var index = System.Convert.ToInt32(context.ParamArray[0]);
					name = ((System.Collections.Specialized.NameValueCollection)context.ThisObject).Keys[index];
				}

				propagatorEvent.InputOriginSourceName = name;
				if (previousEvent.InputOriginSourceType == InputOriginSourceType.HttpHeader && name != "Referer")
					propagatorEvent.TagRanges.TagRangeList.RemoveAll(tr => tr.Tag == "CROSS_SITE");

				// Each element is registered separately, and the method returns true if at least
				// one element got a trace.
				var newTrace = new AssessTrace(tracking.PreviousTraces, propagatorEvent);
				tracking.AddTraceForMultipleTargetPropagator(returnValue, newTrace);
				result = true;
			}
			return result;
		}
	}
}
