/*
 * Propagates taint from a Uri to a string taken from it. If the trace began at one of three
 * request URL getters, any tag reaching past the host is reapplied as one range from just after
 * the host to the end of the string. Otherwise the normal creator runs and the target is given the
 * existing previous trace.
 */
using System;
using LanlaTra.Sensors;
using LanlaTra;
using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Model.TagCommands;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow
{
	public class UriStringTraceCreator : ITraceCreator
	{
		private const string HttpReqProperty = "System.Uri System.Web.HttpRequest.get_Url()";
		private const string UnvalidatedReqProperty = "System.Uri System.Web.UnvalidatedRequestValues.get_Url()";
		private const string HttpReqMessageProperty = "System.Uri System.Net.Http.HttpRequestMessage.get_RequestUri()";

		public bool CreateTraces(
			ref DataFlowContext context,
			ref TrackingContext tracking,
			DataFlowRule rule,
			object target,
			IAssessContext assessContext,
			SensorsInitState sensorState)
		{
			if (tracking.PreviousTraces == null || tracking.PreviousTraces.Count == 0) { return false; }
			var trace = tracking.PreviousTraces[0];
			if (trace.Events == null || trace.Events.Count == 0) { return false; }

			if (IsUriFromHttpRequest(trace))
			{
				var returnValue = target as string;
				if (string.IsNullOrEmpty(returnValue)) { return false; }
				var uri = context.ThisObject as Uri;
				if (uri == null) { return false; }

				int newSubStringStart = FindStartOfTagRange(uri, returnValue);
				int cachedUrlEnd = returnValue.Length - 1;

				if (newSubStringStart > cachedUrlEnd) { return false; }
				var previousTaggedRange = trace.TopEvent.TagRanges.TagRangeList;
				//we are just going to redo the whole thing
				var tagRanges = new TagRanges();
				for (int i = 0; i < previousTaggedRange.Count; ++i)
				{
					var tr = previousTaggedRange[i];
					// Each range with Stop -1, or ending after the start, adds one start-to-end
					// range carrying its own tag.
					if (tr.Stop == -1 || tr.Stop > newSubStringStart)
					{
						tagRanges.AddTagRange(newSubStringStart, cachedUrlEnd, previousTaggedRange[i].Tag);
					}
				}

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
				// Its result is not used. The earlier guard ensures the previous trace has events,
				// so this branch always reuses that trace and returns true.
				NormalTraceCreator.CreateTraceIfCommandHasTags(ref context, ref tracking, rule, assessContext, sensorState);
				if (trace != null && trace.Events.Count > 0)
				{
					tracking.NewTrace = trace;
					return true;
				}
			}
			return false;
		}

		private int FindStartOfTagRange(Uri uri, string returnValue)
		{
			// A relative URI, or a host found at index 0 or not found at all, gives 0, so the
			// whole string is tagged.
			if (uri.IsAbsoluteUri)
			{
				int hostIndex = returnValue.IndexOf(uri.Host);
				if (hostIndex > 0)
				{
					return hostIndex + uri.Host.Length + 1;
				}
			}
			return 0;
		}

		private bool IsUriFromHttpRequest(AssessTrace trace)
		{
			// Only the first event, where the trace began, is checked.
			var firstEvent = trace.Events[0];
			if (firstEvent.Signature == HttpReqProperty ||
				firstEvent.Signature == UnvalidatedReqProperty ||
				firstEvent.Signature == HttpReqMessageProperty)
			{
				return true;
			}
			return false;
		}
	}
}
