/*
 * Collects each ASP.NET response and hands it to protect and assess analysis. Initialize runs once
 * and fills the static settings shared by every instance. Each instance serves one request:
 * BeginRequest asks ResponseCaptureDecider whether to build a ResponseDefinition and whether to
 * wrap Response.Filter to capture the body. Headers reach the definition in one of two ways: under
 * the classic pipeline through CpmHeaders_Add and CpmHeaders_Complete, under the integrated
 * pipeline by reading HttpResponse.Headers in PreSendContent. PreSendContent then runs
 * EndRequestCapture at most once, which analyzes the response, ends the ASP.NET sensor request and
 * clears the per-request state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model.Trace;
using LanlaTra.Protect;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.ResponseAnalysis;
using LanlaTra.Sensors.ResponseAnalysis.Rules;
using LanlaTra.Sensors.Utilities;
using LanlaTraNetFramework.Sensors;
using LanlaTraNetFramework.Sensors.Utilities;

namespace LanlaTraNetFramework.WebModule
{
    public class ResponseAnalysisHandler
    {
        private static readonly byte[] emptyBytes = new byte[0];

        /// <summary>
        /// Static fields are set by Initialize and shared across requests; the non-static fields
        /// below belong to the single request this instance serves.
        /// </summary>
        private static ResponseAnalyzer responseAnalyzer;
        private static bool trimResponseBodyFromRequestDef;
        private readonly IVulnerabilityReporter vulnerabilityReporter;
        private readonly IRequestContext requestContext;
        private readonly IProtectManager protectManager;
        private static ResponseCaptureDecider decider;
        private static AspnetSensorPlugin logger;
        private static SignalRSensorPlugin signalRPlugin;
        private static bool usingIntegratedPipeline = true;
        private static bool isProtectEnabled;
        private static bool isAssessEnabled;
        private ResponseDefinition currentResponse;
        private ResponseCaptureDecision currentDecision;
        private bool bodyCaptured;
        private WebModuleFilter responseFilter;
        private bool headersFinished;
        private bool analysisFinished;
        private const string ContentTypeHeaderName = "content-type";

        public ResponseAnalysisHandler(IAgentContext agentContext, IVulnerabilityReporter vulnerabilityReporter, IProtectManager protectManager)
        {
            requestContext = agentContext.Request;
            this.vulnerabilityReporter = vulnerabilityReporter;
            this.protectManager = protectManager;
        }

        /// <summary>
        /// Must run before any BeginRequest, because BeginRequest and EndRequestCapture use the
        /// static decider, logger and analyzer without null checks.
        /// </summary>
        public static void Initialize(IConfig config, AppCreationSettings appSettings, IList<ISensorPlugin> sensorPlugins,
            IConfigurationManager configurationManager, IProtectManager protectManager, IFile file)
        {
            var isRunningUnderIisPipeline = HttpRuntime.UsingIntegratedPipeline;
            usingIntegratedPipeline = isRunningUnderIisPipeline;

            decider = new ResponseCaptureDecider(config, isRunningUnderIisPipeline, new FileWrap(), protectManager);

            var requestDataEnabled = config.GetBoolValue("assess.enable_scan_response");
            // Headers-only mode applies only when full response scanning is off. For example,
            // enable_scan_response=false with enable_scan_headers=true gives true, which makes new
            // definitions start with an empty body.
            var headersOnlyEnabled = !requestDataEnabled && config.GetBoolValue("assess.enable_scan_headers");

            trimResponseBodyFromRequestDef = headersOnlyEnabled;
            isProtectEnabled = config.GetBoolValue("protect.enable");
            isAssessEnabled = config.GetBoolValue("assess.enable");

            // SingleOrDefault returns null when no ASP.NET plugin is registered, which is rejected
            // below, and throws when there is more than one.
            logger = sensorPlugins.OfType<AspnetSensorPlugin>().SingleOrDefault();

            if (logger == null)
            {
                throw new ArgumentException("Missing ASP.NET Plugin which is required for response analysis");
            }

            signalRPlugin = sensorPlugins.OfType<SignalRSensorPlugin>().SingleOrDefault();

            // The session cookie name comes from the sessionState config section, or from the
            // default when that section gives none.
            var authCookieUtil = new AspnetCookieUtil
            (
                GetSessionCookieName(configurationManager),
                ".ASPXFORMSAUTH",
                "FedAuth"
            );

            responseAnalyzer = new ResponseAnalyzer(
                    config,
                    appSettings,
                    sensorPlugins,
                    false,
                    authCookieUtil,
                    file
                );
        }

        /// <summary>
        /// The sensor's request-start result is passed to Decide as its analyze flag, so a false
        /// result leads to the shared do-nothing decision and no definition is built.
        /// </summary>
        public ResponseCaptureDecision BeginRequest(HttpContext httpContext, string realAppName, IAssessContext contextAssess)
        {
            var asyncRequestStarted =
                logger.AspnetRequestStart(httpContext);

            // The SignalR plugin is optional, so this call is skipped when Initialize found none.
            signalRPlugin?.BeginRequest(httpContext);

            currentDecision = decider.Decide(new HttpContextWrapper(httpContext), asyncRequestStarted);

            MetricsUtil.LogMetric("ResponseAnalysis", currentDecision.ToString(), realAppName, "url", httpContext.Request.Url.PathAndQuery);

            if (currentDecision.ShouldCreateResponseDef)
            {
                currentResponse = BuildResponseDefinitionFromRequest(httpContext.Request);

                if (currentDecision.ShouldCaptureResponseBody)
                {
                    // The new filter wraps the current Response.Filter, so output still flows
                    // through the previous filter chain. When the filter finishes it passes the
                    // captured bytes to BodyCapturedComplete.
                    responseFilter = new WebModuleFilter(BodyCapturedComplete, httpContext.Response.Filter, contextAssess);
                    httpContext.Response.Filter = responseFilter;
                }
            }
            else
            {
                Logging.LogVerbose(() => $"Agent will NOT collect response data for: {httpContext.Request.Url?.ToString()}");

                // Setting null makes PreSendContent, CpmHeaders_Add and BodyCapturedComplete
                // ignore this request.
                currentResponse = null;
            }

            Logging.LogVerbose(() => $"{nameof(ResponseAnalysisHandler)}.RequestBegin. ProtectContext: {requestContext.Current?.ProtectContext?.RemoteIp}. " +
                    $"will analyze:{currentDecision.ShouldAnalyzeRequest}, create responseDef:{currentDecision.ShouldCreateResponseDef}, " +
                    $"capture response body:{currentDecision.ShouldCaptureResponseBody}");

            return currentDecision;
        }

        /// <summary>
        /// Called when a body is captured, we need to do procesing here and be ready to dispose context 
        /// after this method is called.
        /// </summary>        
        public void BodyCapturedComplete(byte[] capturedBodyBytes)
        {
            Logging.LogVerbose(() => $"{nameof(ResponseAnalysisHandler)}.BodyCapturedComplete - {currentResponse?.RequestUrl}");

            // The bytes are dropped when no definition exists, for example after EndRequestCapture
            // has already cleared it. Setting bodyCaptured stops PreSendContent from overwriting
            // these bytes with a partial buffer.
            if (currentResponse != null)
            {
                currentResponse.ResponseBodyBytes = capturedBodyBytes;
                bodyCaptured = true;
            }
        }

        /// <summary>
        /// Called before response is sent to the browser/client.
        /// Will trigger headers capture and analysis of response
        /// </summary>
        /// <param name="context">Context related to IIS pipeline</param>
        public void PreSendContent(HttpContext context)
        {
            Logging.LogVerbose(() => $"{nameof(ResponseAnalysisHandler)}.PreSendContent. Current Response: {currentResponse?.RequestUrl ?? "null"}. " +
                                             $"Context: {context?.Request.Url}. Captured '{currentResponse?.ResponseBodyBytes?.Length}' bytes of response.");

            var response = context?.Response;
            if (this.currentResponse == null || response == null)
            {
                return;
            }

            // Both flags must hold; a decision that creates a definition but does not analyze
            // stops here before any status or header is copied.
            if (!currentDecision.ShouldAnalyzeRequest || !currentDecision.ShouldCreateResponseDef)
            {
                return;
            }

            // Status and content type are copied before the content-type check, because that check
            // can read ResponseContentType.
            FillResponseDefinitionFromHttpResponse(currentResponse, response);
            
            if (!ResponseDefinition.ShouldContentTypeBeAnalyzed(GetContentTypeFromResponseDefinition(currentResponse)))
            {
                return;
            }

            // If the filter has not yet reported a complete body, whatever it has buffered so far
            // is used. This is null when no filter was installed.
            if (currentDecision.ShouldCaptureResponseBody && !this.bodyCaptured)
            {
                var body = this.responseFilter?.GetBufferedContent();
                currentResponse.ResponseBodyBytes = body;
            }

            // The integrated pipeline analyzes on the first call. The classic pipeline waits until
            // CpmHeaders_Complete has set headersFinished, so the definition has every header.
            // analysisFinished limits analysis to one run.
            if (!this.analysisFinished && (usingIntegratedPipeline || this.headersFinished))
            {
                Logging.LogVerbose(() => $"{nameof(ResponseAnalysisHandler)}.PreSendContent: {currentResponse.RequestUrl} - " +
                                                 $"Analyze. Context: {requestContext.Current}," +
                                                 $"  ProtectContext: {requestContext.Current?.ProtectContext?.RemoteIp}");

                this.EndRequestCapture(context);

                this.analysisFinished = true;
            }
        }

        /// <summary>
        /// Called for each header of http response
        /// </summary>
        /// <param name="headerName">header name</param>
        /// <param name="headerValue">header value</param>
        public void CpmHeaders_Add(string headerName, string headerValue)
        {
            // BeginRequest must have run first, since currentDecision is read without a null
            // check. A header arriving after Analyze cleared the response is ignored.
            if (this.currentResponse == null || !currentDecision.ShouldAnalyzeRequest || !currentDecision.ShouldCreateResponseDef)
            {
                return;
            }

            // A header is skipped only when both its name and its value match an existing one,
            // ignoring case. For example, two "Set-Cookie: a=1" entries are stored once, while
            // "a=1" and "a=2" are both kept.
            if (!this.currentResponse.ResponseHeaders.Exists(
                    delegate (TelrarioHttpHeader h)
                    {
                        return (string.Compare(h.Name, headerName, StringComparison.OrdinalIgnoreCase) == 0) &&
                                    (string.Compare(h.Value, headerValue, StringComparison.OrdinalIgnoreCase) == 0);
                    }))
            {
                this.currentResponse.ResponseHeaders.Add(new TelrarioHttpHeader(headerName, headerValue));
            }
        }

        public void CpmHeaders_Complete()
        {
            this.headersFinished = true;
        }

        /// <summary>
        /// Analysis runs before the sensor's request end. Clearing currentResponse afterwards makes
        /// any later PreSendContent, header or body callback return early.
        /// </summary>
        private void EndRequestCapture(HttpContext contextAspNet)
        {
            AnalyzeResponseIfRequired();

            logger.AspnetRequestEnd(contextAspNet);

            this.currentResponse = null;
        }

        private static string GetSessionCookieName(IConfigurationManager configuration)
        {
            var sessionStateSection = configuration.GetSection("system.web/sessionState") as SessionStateSection;
            if (!string.IsNullOrEmpty(sessionStateSection?.CookieName))
            {
                return sessionStateSection.CookieName;
            }

            return "ASP.NET_SessionId";
        }

        /// <summary>
        /// Creates a ResponseDefinition and fill request information only
        /// </summary>
        /// <param name="request">Current request of IIS pipeline</param>
        /// <returns>Instance of ResponseDefinition</returns>
        private static ResponseDefinition BuildResponseDefinitionFromRequest(HttpRequest request)
        {
            // A fresh GUID identifies each definition, so two requests to the same URL still get
            // distinct ids.
            var requestId = Guid.NewGuid();
            var serverProtocol = HttpRequestExtensions.GetSafeServerVariable(request, "SERVER_PROTOCOL");
            var responseDefinition = new ResponseDefinition
            {
                RequestId = requestId,
                ServerPath = CmdUtil.ServerPath,
                ApplicationPath = request.PhysicalApplicationPath,
                RequestUrl = request.Url.AbsoluteUri,
                IntegratedPipeline = HttpRuntime.UsingIntegratedPipeline,
                RequestMethod = request.HttpMethod,
                RequestVersion = ConvertRequestVersionForResponseDefinition(serverProtocol),
                RequestHeaders = new List<TelrarioHttpHeader>(),
                IsSecureConnection = request.IsSecureConnection
            };

            // Request headers are copied by index, so each key is paired with its own value
            // string.
            for (int i = 0; i < request.Headers.Keys.Count; i++)
            {
                responseDefinition.RequestHeaders.Add(
                   new TelrarioHttpHeader(request.Headers.Keys[i], request.Headers[i]));
            }

            // In headers-only mode the body starts empty. AnalyzeResponseIfRequired also sends an
            // empty body in this mode unless protect is enabled.
            if(trimResponseBodyFromRequestDef)
            {
                responseDefinition.ResponseBodyBytes = emptyBytes;
            }

            // The list starts empty so that CpmHeaders_Add can append to it under the classic
            // pipeline.
            responseDefinition.ResponseHeaders = new List<TelrarioHttpHeader>();

            return responseDefinition;
        }

        /// <summary>
        /// A null or unrecognized protocol falls through to "1.1". For example, "HTTP/2" and
        /// "HTTP/2.0" both give "2.0".
        /// </summary>
        private static string ConvertRequestVersionForResponseDefinition(string versionString)
        {
            switch (versionString)
            {
                case "HTTP/1.0":
                    return "1.0";
                case "HTTP/1.1":
                    return "1.1";
                case "HTTP/2.0":
                case "HTTP/2":
                    return "2.0";
                case "HTTP/0.9":
                    return "0.9";
                default:
                    return "1.1";
            }
        }

        /// <summary>
        /// ResponseContentType is preferred and returned unchanged. Otherwise the first header
        /// named content-type, in any case, is returned lowercased, and an empty string means no
        /// content type was found.
        /// </summary>
        private static string GetContentTypeFromResponseDefinition(ResponseDefinition responseDefinition)
        {
            if (!string.IsNullOrEmpty(responseDefinition.ResponseContentType))
            {
                return responseDefinition.ResponseContentType;
            }

            if (responseDefinition.ResponseHeaders != null)
            {
                foreach (var header in responseDefinition.ResponseHeaders)
                {
                    if (header.Name.ToLower() == ContentTypeHeaderName)
                    {
                        return header.Value.ToLower();
                    }
                }
            }

            return string.Empty;
        }

        private static void FillResponseDefinitionFromHttpResponse(ResponseDefinition responseDefinition, HttpResponse httpResponse)
        {
            responseDefinition.ResponseContentType = httpResponse.ContentType;
            responseDefinition.ResponseStatus = httpResponse.Status;
            responseDefinition.StatusCode = httpResponse.StatusCode;

            // Under the classic pipeline only status and content type are filled. The header list
            // gathered by CpmHeaders_Add is kept, and HttpResponse.Headers is not read.
            if (!usingIntegratedPipeline)
            {
                return;
            }

            // The list is replaced, so any header added earlier is discarded in favor of the
            // response's own collection.
            responseDefinition.ResponseHeaders = new List<TelrarioHttpHeader>();

            var responseHeaderCount = httpResponse.Headers.Count;
            for (var i = 0; i < responseHeaderCount; i++)
            {
                try
                {
                    var key = httpResponse.Headers.GetKey(i);
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }

                    // Repeated values for one key are merged into one header: values "a", "b", "a"
                    // become "a,b".
                    var values = httpResponse.Headers.GetValues(i);
                    string value;
                    if (values == null || values.Length == 0)
                    {
                        value = string.Empty;
                    }
                    else if (values.Length == 1)
                    {
                        value = values[0];
                    }
                    else
                    {
                        //take comma separated list of any distinct values
                        value = string.Join(",",
                            values.Distinct().ToArray());
                    }

                    // An exception while reading a header is swallowed, so that header is left out
                    // and the loop goes on with the next one.
                    responseDefinition.ResponseHeaders.Add(new TelrarioHttpHeader(key, value));
                }
                catch { }
            }
        }

        private void AnalyzeResponseIfRequired()
        {
            Logging.LogVerbose(() => $"{nameof(ResponseAnalysisHandler)}.Analyze - {currentResponse.RequestUrl}");

            // When neither feature is enabled, the body is not decoded and nothing is reported.
            if (!isProtectEnabled && !isAssessEnabled)
            {
                return;
            }

            var bodyBytes = currentResponse.ResponseBodyBytes;
            // The body is decoded using the response's content type unless headers-only mode is
            // on. Protect being enabled overrides headers-only mode and keeps the body.
            if (bodyBytes != null && (!trimResponseBodyFromRequestDef || isProtectEnabled))
            {
                currentResponse.ResponseBody = EncodingUtil.GetStringFromDataUsingEncoderForContentType(
                    currentResponse.ResponseBodyBytes, GetContentTypeFromResponseDefinition(currentResponse));
            }
            else
            {
                //send no response body
                currentResponse.ResponseBodyBytes = emptyBytes;
                currentResponse.ResponseBody = string.Empty;
            }

            if (isProtectEnabled)
            {
                // Protect receives the definition before assess analysis, with the same decoded
                // body.
                protectManager.OnRequestEnd(requestContext.Current, currentResponse);
            }

            if (!isAssessEnabled)
            {
                return;
            }

            List<FindingSensors> analysisResults = null;
            analysisResults = responseAnalyzer.Analyze(currentResponse, HttpRuntime.AppDomainAppVirtualPath);

            // Findings are sent only when the analyzer returns a non-empty list and a current
            // request context exists.
            if (analysisResults == null || analysisResults.Count <= 0)
            {
                return;
            }

            if (requestContext.Current != null)
            {
                vulnerabilityReporter.SendFindings(requestContext.Current, analysisResults);
            }
        }
    }
}
