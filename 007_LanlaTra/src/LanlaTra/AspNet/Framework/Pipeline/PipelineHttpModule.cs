/*
 * Coordinates each request's work across three hooks that run in order: BeginRequest,
 * RequestMapped and EndRequest. BeginRequest gets or creates the thread's request data through the
 * request data manager and starts response capture. It notifies listeners only when the request
 * should be analyzed. RequestMapped reads that same thread data to set the platform from the
 * handler and then runs each extra task. EndRequest completes the captured response, passes it to
 * the listeners and then hands the key back to the request data manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using LanlaTra.AspNet.Framework.Pipeline.Listeners;
using LanlaTra.AspNet.Framework.Pipeline.ResponseCapture;
using LanlaTra.AspNet.Framework.Threading;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect;
using NLog;

namespace LanlaTra.AspNet.Framework.Pipeline
{
    public class PipelineHttpModule : IPipelineHttpModule
    {
        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(PipelineHttpModule));

        private readonly IPipelineListenerCollection _listeners;
        private readonly IAspNetPlatformResolver _platformResolver;
        private readonly IResponseCaptureManager _responseCaptureManager;
        private readonly IRequestDataManager _requestDataManager;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IPipelineHttpModuleTask[] _pipelineHttpModuleTasks;

        public PipelineHttpModule(IPipelineListenerCollection listeners,
                                  IAspNetPlatformResolver platformResolver,
                                  IResponseCaptureManager responseCaptureManager,
                                  IThreadDataContainer threadDataContainer,
                                  IRequestDataManager requestDataManager,
                                  IEnumerable<IPipelineHttpModuleTask> pipelineHttpModuleTasks)
        {
            _listeners = listeners;
            _platformResolver = platformResolver;
            _responseCaptureManager = responseCaptureManager;
            _threadDataContainer = threadDataContainer;
            _requestDataManager = requestDataManager;
            // A null task sequence becomes an empty array, so the loop in RequestMapped needs no
            // null check. ToArray enumerates the source only once, here.
            _pipelineHttpModuleTasks = pipelineHttpModuleTasks?.ToArray() ?? Array.Empty<IPipelineHttpModuleTask>();
        }

        public void BeginRequest(object key, HttpContextBase httpContext)
        {
            var httpRequest = httpContext.Request;
            var requestWrapper = new RequestWrapper(key, httpRequest);

            // The returned flag decides whether listeners are told. The out context may be null,
            // and then response capture is skipped.
            var shouldBeAnalyzed = _requestDataManager.GetOrCreateRequestDataForThread(key, requestWrapper, out var threadContext);

            if (threadContext != null)
            {
                var requestData = threadContext.Request;
                var responseState = threadContext.ResponseState;
                // Capture starts even for requests that will not be analyzed, as long as request
                // data and response state exist. The flag is passed on so the capture manager can
                // tell the two cases apart.
                if (requestData != null && responseState != null)
                {
                    _responseCaptureManager.BeginRequest(shouldBeAnalyzed, httpContext, requestData, requestWrapper, responseState);
                }
            }

            Logger.Debug(() => $"ASP.NET BeginRequest for: {httpRequest.HttpMethod} {httpRequest.Unvalidated.RawUrl}. ShouldBeAnalyzed:{shouldBeAnalyzed}");

            if (shouldBeAnalyzed)
            {
                // If no thread context came back, the null-conditional access builds ProtectInfo
                // from nulls instead of throwing.
                _listeners.BeginRequest(httpContext, new ProtectInfo(threadContext?.Request, threadContext?.RequestActivity, threadContext?.ProtectContext));
            }
        }

        public void RequestMapped(object handler)
        {
            var activity = _threadDataContainer.ThreadData.RequestActivity;

            // Platform detection needs an activity to write into. The tasks below still run when
            // there is none.
            if (activity != null)
            {
                var handlerType = handler.GetType();
                var handlerTypeName = handlerType.ToString();
                Logger.Debug(() => "ASP.NET Handler mapped to type: " + handlerTypeName + ", " + handler.GetType().FullName);
                _platformResolver.DetermineAndSetPlatform(handlerTypeName, handler, activity);
            }

            for (int i = 0; i < _pipelineHttpModuleTasks.Length; i++)
            {
                _pipelineHttpModuleTasks[i].Execute(handler, _threadDataContainer);
            }
        }

        public void EndRequest(object key, HttpContextBase httpContext)
        {
            var httpRequest = httpContext.Request;
            Logger.Debug(() => $"ASP.NET EndRequest for: {httpRequest.HttpMethod} {httpRequest.Unvalidated.RawUrl}. Response - ({httpContext.Response.StatusCode}).");

            var threadData = _threadDataContainer.ThreadData;

            // Requests that are not flagged for analysis, or that have no request data, end here.
            // They skip response completion, the listeners and HandleRequestEnd for this key.
            if (!threadData.ShouldThreadBeAnalyzed)
            {
                return;
            }

            if (threadData.Request == null)
            {
                return;
            }

            var responseData = _responseCaptureManager.CompleteResponse(httpContext, threadData.ResponseState);

            _listeners.EndRequest(httpContext, ProtectInfo.Create(threadData), responseData);

            // This call comes last, so the listeners above still see the thread's request data
            // through ProtectInfo.
            _requestDataManager.HandleRequestEnd(key);
        }
    }
}
