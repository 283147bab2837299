/*
 * Reports request activity to an application activity tracker as a pipeline listener. The start of
 * every request is recorded with no conditions. At the end, requests whose response status code is
 * 404 are skipped. For the rest, it gathers the user agent, the input sources from the current
 * thread's assess context and the endorsed session id, and passes them on with the request data
 * and activity.
 */
using System;
using System.Web;
using LanlaTra.Model;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Reporting.Conversion;
using LanlaTra.Assess.Reporting.Conversion;
using LanlaTra.Product.Protect;
using LanlaTra.Startup.Platform;

namespace LanlaTra.AspNet.Framework.Pipeline.Listeners
{
	public class InventoryPipelineListener : IAspNetPipelineListener
	{
		private readonly IThreadDataContainer _threadDataContainer;
		private readonly IApplicationActivityTracker _activityTracker;
		private readonly ISensorsEnvironment _sensorsEnvironment;

		public InventoryPipelineListener(IThreadDataContainer threadDataContainer, IApplicationActivityTracker activityTracker, ISensorsEnvironment sensorsEnvironment)
		{
			_threadDataContainer = threadDataContainer;
			_activityTracker = activityTracker;
			_sensorsEnvironment = sensorsEnvironment;
		}
		public void BeginRequest(HttpContextBase httpContext, ProtectInfo protectInfo)
		{
			_activityTracker.RecordRequestStart();
		}
		public void EndRequest(HttpContextBase httpContext, ProtectInfo protectInfo, ResponseDefinition response)
		{
			RecordRequestEnd(httpContext, protectInfo);
		}
		private void RecordRequestEnd(HttpContextBase httpContext, ProtectInfo protectInfo)
		{
			// A 404 response ends the method early, so no end record is made for that request even
			// though its start was recorded.
			if (httpContext.Response.StatusCode == 404)
				return;

			// With no RequestData the user agent is null instead of an exception being thrown; the
			// same null RequestData is still passed to the tracker below.
			var userAgent = protectInfo.RequestData?.GetHeaderValue("User-Agent");
			var eventInfo = _threadDataContainer.ThreadData.AssessContext?.InputSources;
			var inputSources = EventSourceConverter.Convert(eventInfo);
			_activityTracker.RecordRequestEnd(protectInfo.RequestData, protectInfo.RequestActivity, userAgent, _sensorsEnvironment.AppInfo.EndorsedSessionId, inputSources);
		}
	}
}
