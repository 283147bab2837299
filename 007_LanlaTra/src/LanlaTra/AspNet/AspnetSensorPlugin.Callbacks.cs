using System;
using System.Security;
using System.Web;
using LanlaTra.AspNet.Model.Http;

namespace LanlaTra.AspNet
{
    /// <summary>
    /// The thread association callbacks of the ASP.NET sensor plugin. ASP.NET and WCF run one
    /// request on several threads; each callback finds the request the calling thread now works
    /// for and hands its request data (keyed by the HttpRequest, as the pipeline's BeginRequest
    /// keys it) to this thread, creating it when no thread has yet.
    /// </summary>
    public partial class AspnetSensorPlugin
    {
        /// <summary>
        /// Called with the System.Web.ThreadContext that ASP.NET associates with the current
        /// thread. Does nothing where that type or its HttpContext getter was not found (then
        /// <see cref="_getHttpContextFromThreadContext"/> is null).
        /// </summary>
        private void AssociateWithCurrentThread_Callback(object state)
        {
            if (state == null || _getHttpContextFromThreadContext == null)
            {
                return;
            }

            HttpContext httpContext = _getHttpContextFromThreadContext(state);
            if (httpContext == null)
            {
                return;
            }

            AssociateRequestWithCurrentThread(httpContext.Request);
        }

        /// <summary>
        /// Called when WCF processes a message on its own thread, so that the WCF callbacks
        /// (ObserveWcfRouteCallback, WcfSetRequestBody) find the request in the thread data. Nothing
        /// in the first commit says more of what this hook receives than one object; it takes the
        /// shapes the older plugin's WCF thread tracking took (HttpContextBase, HttpContext or
        /// HttpRequest) and associates that request, and does nothing beyond that.
        /// </summary>
        private void WcfProcessMessage_Callback(object state)
        {
            HttpRequest httpRequest = state as HttpRequest
                                      ?? (state as HttpContext)?.Request
                                      ?? (state as HttpContextBase)?.GetService(typeof(HttpRequest)) as HttpRequest;

            AssociateRequestWithCurrentThread(httpRequest);
        }

        private void AssociateRequestWithCurrentThread(HttpRequest httpRequest)
        {
            // An ignored application has no request data, and none is to be made here.
            if (httpRequest == null || _sensorsInitState.ShouldIgnoreApplication)
            {
                return;
            }

            using (_assessScopeHelper.StartScope(true))
            {
                try
                {
                    Logger.Trace(() => $"AssociateWithCurrentThread, url: {httpRequest.Unvalidated.RawUrl}");
                    var wrapper = new RequestWrapper(httpRequest, new HttpRequestWrapper(httpRequest));
                    _requestDataManager.GetOrCreateRequestDataForThread(httpRequest, wrapper, out _);
                }
                catch (Exception e) when (!(e is SecurityException))
                {
                    Logger.Error(e, "Error associating the request with the current thread.");
                    // The thread keeps no request data of whatever ran on it before.
                    _threadDataContainer.ClearThreadData();
                }
            }
        }
    }
}
