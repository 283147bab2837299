/*
 * Runs the body, header and cookie analyzers over one response and gathers their findings into one
 * list. The constructor reads two enable flags and the log level from configuration, then
 * subscribes to ConfigChanged so later changes take effect; Dispose removes that subscription.
 * Analyze first appends server-provided headers to the response's own header list. At verbose
 * level it traces the headers and a body preview. It then runs body analysis and
 * header-plus-cookie analysis, each gated by its own flag.
 */
using System;
using System.Collections.Generic;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Assess.ResponseAnalysis.Rules.BodyRules;
using LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules;
using LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules;
using LanlaTra.Model.Trace;
using LanlaTra.Model;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis
{
    public class ResponseAnalyzer : IResponseAnalyzer, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ResponseAnalyzer");

        private readonly IConfiguration _config;
        private readonly IServerHeadersProvider _serverHeadersProvider;
        private readonly IBodyAnalyzer _bodyAnalyzer;
        private readonly ICookieAnalyzer _cookieAnalyzer;
        private readonly IHeadersAnalyzer _headersAnalyzer;

        private bool _responseBodyAnalysisEnabled;
        private bool _responseHeaderAnalysisEnabled;

        private LoggingLevel _logLevel;

        public ResponseAnalyzer(
            IConfiguration config,
            IServerHeadersProvider serverHeadersProvider,
            ICookieAnalyzer cookieAnalyzer,
            IHeadersAnalyzer headersAnalyzer,
            IBodyAnalyzer bodyAnalyzer)
        {
            _responseBodyAnalysisEnabled = config.GetBoolValue("assess.enable_scan_response");
            _responseHeaderAnalysisEnabled = config.GetBoolValue("assess.enable_scan_headers");

            _config = config;
            _serverHeadersProvider = serverHeadersProvider;
            _cookieAnalyzer = cookieAnalyzer;
            _headersAnalyzer = headersAnalyzer;
            _bodyAnalyzer = bodyAnalyzer;

            // The event keeps a reference to this instance until Dispose unsubscribes, so an
            // undisposed analyzer stays reachable from the configuration.
            _config.ConfigChanged += OnConfigChanged;

            _logLevel = _config.GetLoggingLevelValue("agent.logger.level");
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("agent.logger.level"))
            {
                _logLevel = _config.GetLoggingLevelValue("agent.logger.level");
            }

            // Both flags are re-read on every change event whatever keys changed, while the log
            // level is refreshed only when its key is listed.
            _responseBodyAnalysisEnabled = _config.GetBoolValue("assess.enable_scan_response");
            _responseHeaderAnalysisEnabled = _config.GetBoolValue("assess.enable_scan_headers");
        }

        public List<FindingSensors> Analyze(ResponseDefinition response)
        {
            var result = new List<FindingSensors>();

            if (response == null)
            {
                return result;
            }

            var serverHeaders = _serverHeadersProvider.GetServerHeaders();
            if(serverHeaders != null)
            {
                // This changes the caller's response object, and each call appends the server
                // headers again; when ResponseHeaders is null they are not added at all.
                response.ResponseHeaders?.AddRange(serverHeaders);
            }

            if (_logLevel == LoggingLevel.Verbose)
            {
                if (response.ResponseHeaders != null)
                {
                    foreach (var h in response.ResponseHeaders)
                    {
                        Logger.Trace(() => "Response Header: " + h.Name + "; Value: " + h.Value);
                    }
                }

                if (!string.IsNullOrEmpty(response.ResponseBody))
                {
                    // A 200-character body logs "Response[200]" with its first 80 characters, and
                    // a 30-character body logs all 30; the trailing dots are added either way.
                    Logger.Trace(() =>
                        $"Response[{response.ResponseBody.Length}]: '{response.ResponseBody.Substring(0, Math.Min(response.ResponseBody.Length, 80))}...'");
                }
            }

            if (_responseBodyAnalysisEnabled)
            {
                // Findings are ordered with body results first, then header results, then cookie
                // results.
                var ruleResult = _bodyAnalyzer.Analyze(response);
                result.AddRange(ruleResult);
            }

            if (_responseHeaderAnalysisEnabled)
            {
                // One flag, assess.enable_scan_headers, turns on both header and cookie analysis.
                var headersResult = _headersAnalyzer.Analyze(response);
                result.AddRange(headersResult);

                var cookiesResult = _cookieAnalyzer.Analyze(response);
                result.AddRange(cookiesResult);
            }

            return result;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
