/*
 * Captures ASP.NET response metadata, headers and body and hands them to protection and assessment
 * analysis. Initialize must run first, filling static settings and plugins that all per-request
 * instances share. RequestBegin asks ResponseCaptureDecider what to collect, builds a
 * ResponseDefinition when allowed and, when the body is wanted, installs a WebModuleFilter whose
 * Close feeds BodyCapturedComplete. Headers can also arrive through CpmHeaders_Add, and
 * CpmHeaders_Complete lets analysis run outside the integrated pipeline. PreSendContent fills in
 * status and content type, takes the captured body and runs Analyze at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using LanlaTra;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Findings;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Sensors;
using LanlaTra.Sensors.ResponseAnalysis;
using LanlaTra.Sensors.Utilities;
using LanlaTraNetFramework.Utilities;
using LanlaTra;
using DalteNo.Wrappers;

namespace LanlaTra.WebModule
{
    public class ResponseAnalysisHandler
    {
        /// <summary>
        /// Static fields are set once by Initialize and shared by every handler instance; the
        /// instance fields below hold the state of a single request.
        /// </summary>
        private static ResponseAnalyzer _responseAnalyzer;
        private static ResponseCaptureDecider _responseCaptureDecider;
        private static bool _shouldCollectOnlyHeaders;
        private static bool _inDefendMode;
        private static bool _inAssessMode;
        private const string CONTENT_TYPE = "content-type";

        private static readonly byte[] _emptyByteArray = new byte[0];

        private ResponseDefinition _currentResponse;
        private ResponseCaptureDecision _captureDecision;

        /// <summary>
        /// _bodyCapturedFromFilter records that the filter's Close already delivered the full body,
        /// _cpmHeadersComplete that CpmHeaders_Complete ran, and _responseAnalysisFinished keeps
        /// PreSendContent from analyzing twice.
        /// </summary>
        private bool _bodyCapturedFromFilter;
        private bool _cpmHeadersComplete;
        private bool _responseAnalysisFinished;

        private WebModuleFilter _filter;

        private static AspnetSensorPlugin _aspNetPlugin;
        private static SignalRSensorPlugin _signalRPlugin;

        private readonly IFindingHelper _findingHelper;
        private readonly IRequestContext _requestContext;

        public ResponseAnalysisHandler(IAgentContext agentContext, IFindingHelper findingHelper)
        {
            _requestContext = agentContext.Request;
            _findingHelper = findingHelper;
        }

        public static void Initialize(Config config, List<ISensorPlugin> sensorPlugins)
        {
            _integratedPipeline = HttpRuntime.UsingIntegratedPipeline;
            _responseCaptureDecider = new ResponseCaptureDecider(config, _integratedPipeline, new FileWrap());
            // Headers-only mode holds when response scanning is off but header scanning is on;
            // e.g. enable_scan_response=false with enable_scan_headers=true gives true, and
            // enable_scan_response=true always gives false.
            _shouldCollectOnlyHeaders = !config.GetBoolValue("assess.enable_scan_response")
                                        && config.GetBoolValue("assess.enable_scan_headers");
            _inDefendMode = config.GetBoolValue("protect.enable");
            _inAssessMode = config.GetBoolValue("assess.enable");

            // SingleOrDefault also throws if more than one ASP.NET plugin is registered; a missing
            // one is rejected because RequestBegin and CompleteResponse call it unconditionally.
            _aspNetPlugin = sensorPlugins.OfType<AspnetSensorPlugin>().SingleOrDefault();
            if (_aspNetPlugin == null)
            {
                throw new ArgumentException("Missing ASP.NET Plugin which is required for response analysis");
            }

            // Signal R plugin might be null
            _signalRPlugin = sensorPlugins.OfType<SignalRSensorPlugin>().SingleOrDefault();
            _responseAnalyzer = new ResponseAnalyzer(config, sensorPlugins, false);
        }

        public ResponseCaptureDecision RequestBegin(HttpContext httpContext, string realAppName)
        {
            Logging.Log(LoggingLevel.DEBUG, () => $"ResponseAnalysisHandler.RequestBegin. DefendContext: " + _requestContext.Current?.DefendContext?.RemoteIp);

            // The plugin's return value feeds Decide: false yields a decision that skips analysis
            // and creates no response definition.
            var hasInvokedRequestStart = _aspNetPlugin.AspnetRequestStart(httpContext);
            _signalRPlugin?.BeginRequest(httpContext);

            var context = new HttpContextWrapper(httpContext);

            _captureDecision = _responseCaptureDecider.Decide(context, hasInvokedRequestStart);

            MetricsUtil.LogMetric("ResponseAnalysis", _captureDecision.ToString(), realAppName, "url", context.Request.Url.PathAndQuery);

            if (_captureDecision.ShouldCreateResponseDef)
            {
                _currentResponse = CreateResponseDef(httpContext.Request);
                if (_captureDecision.ShouldCaptureResponseBody)
                {
                    // The new filter wraps the existing Response.Filter, so output still reaches
                    // the client while a copy is kept; its Close calls BodyCapturedComplete.
                    _filter = new WebModuleFilter(BodyCapturedComplete, httpContext.Response.Filter);
                    httpContext.Response.Filter = _filter;
                }
            }
            else
            {
                Logging.Log(LoggingLevel.DEBUG, () => "Agent will NOT collect response data for: " + httpContext.Request.Url);
                // Clearing the definition makes PreSendContent and CpmHeaders_Add return early for
                // this request.
                _currentResponse = null;
            }

            return _captureDecision;
        }

        /// <summary>
        /// Runs when the filter closes; if analysis already finished, _currentResponse is null and
        /// the bytes are dropped.
        /// </summary>
        public void BodyCapturedComplete(byte[] capturedBodyBytes)
        {
            Logging.Log(LoggingLevel.DEBUG, () => "ResponseAnalysisHandler.BodyCapturedComplete - " + _currentResponse?.RequestUrl);

            if (_currentResponse != null)
            {
                _currentResponse.ResponseBodyBytes = capturedBodyBytes;
                _bodyCapturedFromFilter = true;
            }
        }

        public void PreSendContent(HttpContext context)
        {
            var httpResponse = context?.Response;
            Logging.Log(LoggingLevel.DEBUG, () => $"{nameof(ResponseAnalysisHandler)}.{nameof(PreSendContent)}. Current Response: {_currentResponse?.RequestUrl ?? "null"}. Context: {context?.Request.Url}.");

            if (_currentResponse == null || httpResponse == null)
            {
                return;
            }

            if (!_captureDecision.ShouldAnalyzeRequest || !_captureDecision.ShouldCreateResponseDef)
            {
                return;
            }

            PopulateResponseDefFromHttpResponse(_currentResponse, httpResponse);
            if (!ResponseDefinition.ShouldContentTypeBeAnalyzed(GetContentType(_currentResponse)))
            {
                return;
            }

            // If the filter hasn't closed yet, take a snapshot of the bytes written so far; with
            // no filter the body stays null, which Analyze turns into an empty body.
            if (_captureDecision.ShouldCaptureResponseBody && !_bodyCapturedFromFilter)
            {
                var body = _filter?.GetCapturedBody();
                _currentResponse.ResponseBodyBytes = body;
            }

            // Analysis runs here under the integrated pipeline, or otherwise only after
            // CpmHeaders_Complete; the finished flag stops a second run when PreSendContent is
            // called again.
            var shouldRunAnalysisAtPreSendContent = !_responseAnalysisFinished && _integratedPipeline;
            var shouldRunAnalysisAtPSCAndCPMBeginResponse = !_responseAnalysisFinished && _cpmHeadersComplete;
            if (shouldRunAnalysisAtPreSendContent || shouldRunAnalysisAtPSCAndCPMBeginResponse)
            {
                Logging.Log(LoggingLevel.DEBUG, () => $"{nameof(ResponseAnalysisHandler)}.{nameof(PreSendContent)}: {_currentResponse.RequestUrl} - Analyze. Context: {_requestContext.Current}, " +
                    $" DefendContext: {_requestContext.Current?.DefendContext?.RemoteIp}");

                CompleteResponse(context);
                _responseAnalysisFinished = true;
            }
        }

        /// <summary>
        /// Skips a header whose name and value both match an existing one ignoring case, so
        /// repeated calls with the same pair add it once; e.g. adding ("X-A","b") after ("x-a","B")
        /// changes nothing.
        /// </summary>
        public void CpmHeaders_Add(string headerName, string headerValue)
        {
            if (_currentResponse == null || !_captureDecision.ShouldAnalyzeRequest || !_captureDecision.ShouldCreateResponseDef)
            {
                return;
            }

            var exists = _currentResponse.ResponseHeaders.Exists(rh =>
                String.Compare(rh.Name, headerName, StringComparison.OrdinalIgnoreCase) == 0 &&
                String.Compare(rh.Value, headerValue, StringComparison.OrdinalIgnoreCase) == 0);
            if (!exists)
            {
                _currentResponse.ResponseHeaders.Add(new TelrarioHttpHeader(headerName, headerValue));
            }
        }

        public void CpmHeaders_Complete()
        {
            _cpmHeadersComplete = true;
        }

        /// <summary>
        /// Analysis comes before AspnetRequestEnd, and clearing _currentResponse afterwards turns
        /// later PreSendContent, CpmHeaders_Add and BodyCapturedComplete calls for this request
        /// into no-ops.
        /// </summary>
        private void CompleteResponse(HttpContext context)
        {
            Analyze();
            _aspNetPlugin.AspnetRequestEnd(context);
            _currentResponse = null;
        }

        private static ResponseDefinition CreateResponseDef(HttpRequest request)
        {
            // Each definition gets a fresh GUID as its request id.
            var guid = Guid.NewGuid();

            var serverProtocol = request.GetTelrarioSafeServerVariable("SERVER_PROTOCOL");

            var responseDef = new ResponseDefinition
            {
                RequestId = guid,
                ServerPath = CmdUtil.ServerPath,
                ApplicationPath = request.PhysicalApplicationPath,
                RequestUrl = request.Url.AbsoluteUri,
                IntegratedPipeline = HttpRuntime.UsingIntegratedPipeline,
                RequestMethod = request.HttpMethod,
                RequestVersion = GetVersionFromServerProtocol(serverProtocol),
                RequestHeaders = new List<TelrarioHttpHeader>(),
                IsSecureConnection = request.IsSecureConnection
            };

            // Request headers are copied by index, one entry per key, with multiple values as the
            // collection's indexer returns them.
            for (var index = 0; index < request.Headers.Keys.Count; index++)
            {
                responseDef.RequestHeaders.Add(new TelrarioHttpHeader(request.Headers.Keys[index],
                    request.Headers[index]));
            }

            // In headers-only mode the body starts as an empty array rather than null.
            if (_shouldCollectOnlyHeaders)
            {
                responseDef.ResponseBodyBytes = _emptyByteArray;
            }

            responseDef.ResponseHeaders = new List<TelrarioHttpHeader>();

            return responseDef;
        }

        /// <summary>
        /// Maps the SERVER_PROTOCOL variable to a bare version string; both "HTTP/2.0" and "HTTP/2"
        /// give "2.0", and null or unknown values fall back to "1.1".
        /// </summary>
        private static string GetVersionFromServerProtocol(string protocol)
        {
            switch (protocol)
            {
                case "HTTP/0.9":
                    return "0.9";
                case "HTTP/1.0":
                    return "1.0";
                case "HTTP/1.1":
                    return "1.1";
                case "HTTP/2.0":
                    return "2.0";
                case "HTTP/2": // Is 'real' result from MS servers
                    return "2.0";
                default:
                    return "1.1";
            }
        }

        /// <summary>
        /// Prefers the recorded content type as is; otherwise returns the lower-cased value of the
        /// first header named content-type in any case, or an empty string.
        /// </summary>
        private static string GetContentType(ResponseDefinition response)
        {
            if (!string.IsNullOrEmpty(response.ResponseContentType))
            {
                return response.ResponseContentType;
            }
            // Sanity check
            if (response.ResponseHeaders != null)
            {
                foreach (var telrarioHttpHeader in response.ResponseHeaders)
                {
                    if (telrarioHttpHeader.Name.ToLower() == CONTENT_TYPE)
                    {
                        return telrarioHttpHeader.Value.ToLower();
                    }
                }
            }
            return string.Empty;
        }

        private static void PopulateResponseDefFromHttpResponse(ResponseDefinition responseDef, HttpResponse httpResponse)
        {
            responseDef.ResponseContentType = httpResponse.ContentType;
            responseDef.ResponseStatus = httpResponse.Status;
            responseDef.StatusCode = httpResponse.StatusCode;

            // Response headers are read from HttpResponse only under the integrated pipeline,
            // replacing any list built so far; otherwise the list keeps what CpmHeaders_Add
            // collected.
            if (_integratedPipeline)
            {
                responseDef.ResponseHeaders = new List<TelrarioHttpHeader>();
                for (var x = 0; x < httpResponse.Headers.Keys.Count; x++)
                {
                    try
                    {
                        var key = httpResponse.Headers.GetKey(x);
                        if (string.IsNullOrEmpty(key))
                        {
                            continue;
                        }

                        string[] values = httpResponse.Headers.GetValues(x);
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
                            // Several values are joined with commas after removing exact
                            // duplicates, e.g. ["a", "b", "a"] becomes "a,b".
                            value = string.Join(",", values.Distinct().ToArray());
                        }

                        responseDef.ResponseHeaders.Add(new TelrarioHttpHeader(key, value));
                    }
                    catch
                    {
                        // Eat any possible exceptions here
                        // The header might have an invalid character
                        // and changing the way we read things could
                        // be considered a breaking change...for now
                        // we just won't add it
                    }
                }
            }
        }

        private void Analyze()
        {
            Logging.Log(LoggingLevel.DEBUG, () => "ResponseAnalysisHandler.Analyze - " + _currentResponse.RequestUrl);

            // If neither of these are true, we aren't interested in the body, and are done with this request
            if (!_inDefendMode && !_inAssessMode)
            {
                return;
            }

            // Bodies are dropped in headers-only mode unless protect mode is on; e.g. headers-only
            // with protect off leaves an empty body, while protect on decodes the captured bytes.
            var shouldSkipBodyForAssessment = _shouldCollectOnlyHeaders && !_inDefendMode;
            if (_currentResponse.ResponseBodyBytes == null || shouldSkipBodyForAssessment)
            {
                _currentResponse.ResponseBodyBytes = _emptyByteArray;
                _currentResponse.ResponseBody = string.Empty;
            }
            else
            {
                // Bytes are decoded with the encoding the content type implies.
                _currentResponse.ResponseBody = EncodingUtil.GetStringFromDataUsingEncoderForContentType(_currentResponse.ResponseBodyBytes, GetContentType(_currentResponse));
            }

            if (_inDefendMode)
            {
                RaspManager.Instance.OnRequestEnd(_requestContext.Current, _currentResponse);
            }

            if (_inAssessMode)
            {
                List<FindingSensors> findings = null;

                findings = _responseAnalyzer.Analyze(_currentResponse, HttpRuntime.AppDomainAppVirtualPath);

                // Findings are sent only when there is at least one and a current request context
                // to attach them to.
                if (findings != null && findings.Count > 0 && _requestContext.Current != null)
                {
                    _findingHelper.SendFindings(_requestContext.Current, findings);
                }
            }
        }

        /// <summary>
        /// Defaults to true until Initialize reads HttpRuntime.UsingIntegratedPipeline;
        /// PreSendContent and PopulateResponseDefFromHttpResponse read it.
        /// </summary>
        private static bool _integratedPipeline = true;
    }
}
