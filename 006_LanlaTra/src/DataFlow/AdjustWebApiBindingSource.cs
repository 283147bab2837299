/*
 * After a source event is created, relabels HTTP-parameter input that arrived on a GET request as
 * WebApiBinding and clears its source name. Requests with no current context are left untouched.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.DataFlow
{
	public class AdjustWebApiBindingSource : IAfterCreateSourceEvent
	{
		public void AdjustSensorEvent(AssessEvent traceEvent, IRequestContext requestContext)
		{
			var current = requestContext.Current;
			if (current == null)
				return;

			if (current.Method == "GET" && traceEvent.InputOriginSourceType == InputOriginSourceType.HttpParameter)
			{
				traceEvent.InputOriginSourceType = InputOriginSourceType.WebApiBinding;
				traceEvent.InputOriginSourceName = null;
			}
		}
	}
}
