using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.Model;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Protect;
using LanlaTra.Sensors.Utilities;
using LanlaTra.AspNet.Framework;
using LanlaTra.AspNet.Model.Http;
using LanlaTraNetFramework.Framework;

#pragma warning disable CS1591
namespace LanlaTraNetFramework.WebModule
{
  /// <summary>
  /// Per-request handler. BeginRequest must run first, because the other methods read the capture
  /// decision and the response definition it sets.
  /// </summary>
  public class ResponseAnalysisHandler
  {
    private const string ContentTypeHeaderName = "content-type";
    private static readonly byte[] EmptyResponseBodyBytes = new byte[0];
    private readonly IVulnerabilityReporter vulnerabilityReporter;
    private readonly IRequestContext requestContext;
    private readonly IProtectManager protectManager;
    private readonly IHttpRuntime _httpRuntime;
    private readonly ResponseAnalysisHandlerState _state;
    private readonly IRequestDataManager requestDataManager;
    private ResponseDefinition _responseDefinition;

    /// <summary>
    /// This is set on BeginRequest as the result of a decision by a <see cref="IResponseCaptureDecider"/>
    /// </summary>
    private ResponseCaptureDecision _currentResponseCaptureDecision;
    private WebModuleFilter _webModuleFilter;
    private bool capturedBodyComplete;
    private bool common_captured;
    private bool analyzed;

    public ResponseAnalysisHandler(IRequestContext requestContext,
                 IVulnerabilityReporter vulnerabilityReporter,
                 IProtectManager protectManager,
                 IHttpRuntime httpRuntime,
                 ResponseAnalysisHandlerState analysisHandlerState,
                 IRequestDataManager requestDataManager)
    {
      this.requestContext = requestContext;
      this.vulnerabilityReporter = vulnerabilityReporter;
      this.protectManager = protectManager;
      _httpRuntime = httpRuntime;
      _state = analysisHandlerState;
      this.requestDataManager = requestDataManager;
    }

    /// <summary>
    /// Called from WebModule.BeginRequest
    /// </summary>
    public ResponseCaptureDecision BeginRequest(HttpContext httpContext, string realAppName, IPropagatorScope contextAssess)
    {
      // The result of the request-start hook is passed to the capture decider, so a failed start
      // can change what gets captured.
      bool success = this.requestDataManager.GetOrCreateRequestDataForThread(httpContext.Request, new RequestWrapper(httpContext.Request, new HttpRequestWrapper(httpContext.Request)), out _);

      _currentResponseCaptureDecision = _state.CaptureDecider.Decide(new System.Web.HttpContextWrapper(httpContext), success);
      MetricsUtil.LogMetric("ResponseAnalysis", _currentResponseCaptureDecision.ToString(), realAppName, "url", httpContext.Request.Url.PathAndQuery);

      // only capture the ResponseDefinition if the CaptureDecision allows it
      if (_currentResponseCaptureDecision.ShouldCreateResponseDef)
      {
        _responseDefinition = CreateResponseDef(httpContext.Request);
      }
      else
      {
        Logging.LogVerbose(() => $"Agent will NOT collect response data for: {httpContext.Request.Url}");
        _responseDefinition = null;
      }

      // only create a filter if we should capture the response body
      if (_currentResponseCaptureDecision.ShouldCaptureResponseBody)
      {
        // Chains onto the existing response filter instead of replacing it, so output still flows
        // through any filter installed earlier.
        _webModuleFilter = new WebModuleFilter(BodyCapturedComplete, httpContext.Response.Filter, contextAssess);
        httpContext.Response.Filter = _webModuleFilter;
      }

      Logging.LogVerbose(() => $"{nameof(ResponseAnalysisHandler)}.RequestBegin. ProtectContext: {requestContext.ProtectContext?.RemoteIpAddress}. will analyze:{_currentResponseCaptureDecision.ShouldAnalyzeRequest}, create responseDef:{_currentResponseCaptureDecision.ShouldCreateResponseDef}, capture response body:{_currentResponseCaptureDecision.ShouldCaptureResponseBody}");
      return _currentResponseCaptureDecision;
    }

    /// <summary>
    /// Called from WebModuleFilter.OnWrite
    /// </summary>
    public void BodyCapturedComplete(byte[] capturedBodyBytes)
    {
      Logging.LogVerbose(Description);
      // A body can arrive after the definition is dropped, either because capture was declined or
      // because Analyze already ran. In that case the bytes are discarded and the complete flag
      // stays false.
      if (_responseDefinition != null)
      {
        _responseDefinition.ResponseBodyBytes = capturedBodyBytes;
        this.capturedBodyComplete = true;
      }
    }

    /// <summary>
    /// For IIS in integrated pipeline mode, this is called from WebModule.PreSendRequestContent
    /// </summary>
    public void PreSendContent(HttpContext context)
    {
      var httpResponse = context?.Response;
      Logging.LogVerbose(() => $"{nameof(ResponseAnalysisHandler)}.PreSendContent. Current Response: {_responseDefinition?.RequestUrl ?? "null"}. Context: {context?.Request.Url}. Captured '{_responseDefinition?.ResponseBodyBytes?.Length}' bytes of response.");
      // This can be called with a null context or after Analyze has cleared the definition. Both
      // cases exit here, so a later call does no work.
      if (_responseDefinition == null || httpResponse == null)
      {
        return;
      }

      if (!_currentResponseCaptureDecision.ShouldAnalyzeRequest ||
          !_currentResponseCaptureDecision.ShouldCreateResponseDef)
      {
        return;
      }

      // Status, content type and headers are refreshed here rather than at BeginRequest, because
      // the response is still being built at that point.
      ProcessResponseDefinition(_responseDefinition, httpResponse);

      // Content types that are not analyzed stop here, before body capture and before Analyze. For
      // such responses the request-end hook never runs from this method.
      if (!ResponseDefinition.ShouldContentTypeBeAnalyzed(GetContentType(_responseDefinition)))
      {
        return;
      }

      // If we are capturing the response with a filter, but the integrated pipeline has decided to re-write the response
      // after BeginRequest is done processing, we won't be able to capture it from the filter as some .net code
      // will be recursively calling the writefilter.
      // So in that rare case, manually capture.
      if (_currentResponseCaptureDecision.ShouldCaptureResponseBody && !capturedBodyComplete)
      {
        // We are capturing when the body is written, but the response is going to be written again by the Integrated Pipeline after BeginRequest() is finished.
        // So we will store the captured content as of now in the ResponseDefinition
        _responseDefinition.ResponseBodyBytes = _webModuleFilter?.GetResponse();
      }

      // this catch is for .net framework 3.5 and up scenario, which makes it complicated to figure out if IntegratedPipeline or not
      if (!analyzed && (_state.IntegratedPipeline || common_captured))
      {
        Logging.LogVerbose(() => $"{nameof(ResponseAnalysisHandler)}.PreSendContent: {_responseDefinition.RequestUrl} - Analyze. Context: {requestContext.Current},  ProtectContext: {requestContext.ProtectContext?.RemoteIpAddress}");
        Analyze(context);
        // this flag is used to check analyze is called or not.
        // when file is being download, analyze won't be called.
        // this is kind of fix for this information -> https://aspdotnet.uservoice.com/forums/158399-application-and-protocol/suggestions/3309126-capture-files-downloaded-with-response-flushfile-
        analyzed = true;
      }
    }

    /// <summary>
    /// The Integrated Pipeline sends in each header on every header SET call
    /// So we keep track of them here
    /// </summary>
    public void CpmHeaders_Add(string headerName, string headerValue)
    {
      // Headers are ignored unless both flags allow capture. If BeginRequest declined to create a
      // definition, this returns before touching the null definition.
      if (_responseDefinition == null ||
          !_currentResponseCaptureDecision.ShouldAnalyzeRequest ||
          !_currentResponseCaptureDecision.ShouldCreateResponseDef)
      {
        return;
      }
      // A header is treated as a duplicate only when both name and value match, ignoring case. The
      // same name with a different value is kept as a separate entry.
      var isDuplicate = _responseDefinition.ResponseHeaders.Exists(h => string.Compare(h.Name, headerName, StringComparison.OrdinalIgnoreCase) == 0 &&
                                                                           string.Compare(h.Value, headerValue, StringComparison.OrdinalIgnoreCase) == 0);
      if (!isDuplicate)
      {
        _responseDefinition.ResponseHeaders.Add(new TelrarioHttpHeader(headerName, headerValue));
      }
    }

    /// <summary>
    /// The integrated pipelines calls this when it's done calling Header.Set
    /// We can consider PreSend the end of request since the integrated pipline will be rewriting the response headers
    /// from this point
    /// </summary>
    public void CpmHeaders_Complete()
    {
      // This is the only place common_captured is set. It allows PreSendContent to run Analyze
      // even when the pipeline is not flagged as integrated.
      common_captured = true;
    }

    private void Analyze(HttpContext context)
    {
      Logging.LogVerbose(() => $"{nameof(ResponseAnalysisHandler)}.Analyze - {_responseDefinition.RequestUrl}");

      if (_state.InProtectMode || _state.InAssessMode)
      {
        // The body must be decoded before findings are computed, because the protect and assess
        // steps read ResponseBody.
        CaptureCustomResponseValues();

        GetFindingsAndHandleProtectData();
      }

      // The request-end hook runs even when neither protect nor assess mode is on.
      requestDataManager.HandleRequestEnd(context.Request);

      // The definition is cleared so that later header or body callbacks for this request do
      // nothing.
      _responseDefinition = null;
    }

    /// <summary>
    /// Update ResponseDefinition with information.
    /// Even though Common.SensorsMessages.ResponseDefinition.CreateResponseDef updates most of the field,
    /// we need to refresh most of the field because of CPM.
    /// We don't want to capture everything in the first place because RequestBegin isn't the end of request in most of the cases.
    /// We need to update response header, contentlength because the request processs is running.
    /// </summary>
    /// <param name="responseDefinition">ResponseDefinition created at the beginning of the request.</param>
    /// <param name="response">HttpResponse of the request.</param>
    private void ProcessResponseDefinition(ResponseDefinition responseDefinition, HttpResponse response)
    {
      responseDefinition.ResponseContentType = response.ContentType;
      responseDefinition.ResponseStatus = response.Status;
      responseDefinition.StatusCode = response.StatusCode;

      // The integrated pipeline collects headers through CpmHeaders_Add. Only the other mode
      // rebuilds the list from the response, replacing any earlier entries.
      if (!_state.IntegratedPipeline)
      {
        //in .Net 3.5, response header doesn't capture, lets capture response header here.
        responseDefinition.ResponseHeaders = new List<TelrarioHttpHeader>();
        for (int i = 0; i < response.Headers.Keys.Count; i++)
        {
          try
          {
            var headerName = response.Headers.GetKey(i);
            if (!string.IsNullOrEmpty(headerName))
            {
              string headerValue;
              string[] headerValues = response.Headers.GetValues(i);
              if (headerValues != null && headerValues.Length > 0)
              {
                if (headerValues.Length == 1)
                {
                  headerValue = headerValues[0];
                }
                else
                {
                  // Repeated values are removed before joining. For example, values "a","b","a"
                  // become "a,b".
                  headerValue = string.Join(",", headerValues.Distinct().ToArray());
                }
              }
              else
              {
                headerValue = string.Empty;
              }
              responseDefinition.ResponseHeaders.Add(new TelrarioHttpHeader(headerName, headerValue));
            }
          }
          catch { }
        }
      }
    }


    /// <summary>
    /// Get content type of response definition
    /// Used EncodingUtil in old version but now we can mimic the new logic
    /// </summary>
    private static string GetContentType(ResponseDefinition responseDefinition)
    {
      // An explicit ContentType wins. A value found through the header fallback is lowercased,
      // while this one is returned unchanged.
      if (!string.IsNullOrEmpty(responseDefinition.ResponseContentType))
      {
        return responseDefinition.ResponseContentType;
      }

      if (responseDefinition.ResponseHeaders != null)
      {
        foreach (var header in responseDefinition.ResponseHeaders)
        {
          // The comparison works only because ContentTypeHeaderName is already lowercase.
          if (header.Name.ToLower() == ContentTypeHeaderName)
          {
            return header.Value.ToLower();
          }
        }
      }

      return string.Empty;
    }

    /// <summary>
    /// Update capture other values (header, response body and etc) for response definition of Telrario Protect.
    /// </summary>
    private void CaptureCustomResponseValues()
    {
      // In protect mode the body is always decoded. Otherwise it is decoded only when collection
      // is not limited to headers.
      if (_responseDefinition.ResponseBodyBytes != null && (!_state.ShouldCollectOnlyHeaders || _state.InProtectMode))
      {
        _responseDefinition.ResponseBody = EncodingUtil.GetStringFromDataUsingEncoderForContentType(_responseDefinition.ResponseBodyBytes, GetContentType(_responseDefinition));
      }
      else
      {
        _responseDefinition.ResponseBody = string.Empty;
        // The shared empty array makes sure no body is analyzed when body capture is turned off.
        _responseDefinition.ResponseBodyBytes = EmptyResponseBodyBytes;//For CPM - don't want to analyze the body of content we're not capturing anyway.
      }
    }

    /// <summary>
    /// Get findings from <see cref="Sensors.Analyzer.IModelAnalyzer"/> and handle protect data
    /// </summary>
    private void GetFindingsAndHandleProtectData()
    {
      if (_state.InProtectMode)
      {
        protectManager.OnRequestEnd(new ProtectInfo(requestContext.Current, requestContext.RequestActivity, requestContext.ProtectContext), _responseDefinition); //moving this to happen at the very end of request, after the rules finish executing and the response is set.
      }
      if (_state.InAssessMode)
      {
        var findings = _state.Analyzer.Analyze(_responseDefinition);
        if (findings != null && findings.Count > 0)
        {
          if (requestContext.Current != null)
          {
            vulnerabilityReporter.SendFindings(findings, requestContext.Current, requestContext.RequestActivity, VulnerabilitySource.ResponseAnalysis);
          }
        }
      }
    }

    private string Description() => $"{nameof(ResponseAnalysisHandler)}.BodyCapturedComplete - {_responseDefinition?.RequestUrl}";
    private ResponseDefinition CreateResponseDef(System.Web.HttpRequest httpRequest)
    {
      var response = new ResponseDefinition()
      {
        RequestUrl = httpRequest.Url.AbsoluteUri,

        IsSecureConnection = httpRequest.IsSecureConnection
      };

      if (_state.ShouldCollectOnlyHeaders)
      {
        // The body starts as an empty array instead of null, so PreSendContent's manual capture
        // may still replace it and CaptureCustomResponseValues will then clear it.
        response.ResponseBodyBytes = EmptyResponseBodyBytes;
      }
      response.ResponseHeaders = new List<TelrarioHttpHeader>();

      return response;
    }
  }
}
#pragma warning restore CS1591
