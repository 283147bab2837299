/*
 * Feeds request activity into the application activity tracker. The start of each request is
 * recorded on begin. On end, an end record is built from the request activity, the User-Agent
 * header, the endorsed session id and the converted assess input sources. Requests whose response
 * status is 404 get a start record but no end record.
 */
#pragma warning disable 1591

using System.Web;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Model.Security.Info;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Reporting.Conversion;
using LanlaTra.Startup.Platform;

namespace LanlaTra.AspNet.Pipeline.Listeners
{
    public class InventoryPipelineListener : IAspNetPipelineListener
    {
        private readonly IAssessContext _assessContext;
        private readonly IApplicationActivityTracker _activityTracker;
        private readonly ISensorsEnvironment _sensorsEnvironment;

        public InventoryPipelineListener(IAssessContext assessContext, IApplicationActivityTracker activityTracker, ISensorsEnvironment sensorsEnvironment)
        {
            _assessContext = assessContext;
            _activityTracker = activityTracker;
            _sensorsEnvironment = sensorsEnvironment;
        }

        public void BeginRequest(HttpContextBase httpContext, RequestData request)
        {
            // Records the start unconditionally, before the response status is known.
            _activityTracker.RecordRequestStart();
        }

        public void EndRequest(HttpContextBase httpContext, RequestData requestData, ResponseDefinition response)
        {
            RecordRequestEnd(httpContext, requestData);
        }

        private void RecordRequestEnd(HttpContextBase httpContext, RequestData request)
        {
            // The status is read from the live response at end time, so any 404 set during the
            // request skips the end record.
            if (httpContext.Response.StatusCode == 404)
            {
                return;
            }

            // The User-Agent header is read by name from the captured request data, not from the
            // `HttpContext`.
            var userAgent = request.GetHeaderValue("User-Agent");

            // `EventSourceConverter` turns the input sources the assess context collected during
            // this request into the form the tracker takes.
            var inputs = EventSourceConverter.Convert(_assessContext.InputSources);

            _activityTracker.RecordRequestEnd(request.Activity, userAgent, _sensorsEnvironment.AppInfo.EndorsedSessionId, inputs);
        }
    }
}
