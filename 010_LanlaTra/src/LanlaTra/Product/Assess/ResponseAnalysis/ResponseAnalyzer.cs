/*
 * Runs analysis on a captured response. Analyze first adds the server-headers provider's headers
 * to the response. At Verbose logging it traces those headers and a preview of the body. It then
 * collects findings from the body analyzer and, under a separate switch, from the header and
 * cookie analyzers together. The constructor reads the two scan switches and the log level, and
 * the ConfigChanged handler reads them again. Dispose unsubscribes that handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.BodyRules;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis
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
            IBodyAnalyzer bodyAnalyzer
        )
        {
            _responseBodyAnalysisEnabled = config.GetBoolValue("assess.enable_scan_response");
            _responseHeaderAnalysisEnabled = config.GetBoolValue("assess.enable_scan_headers");
            _serverHeadersProvider = serverHeadersProvider;
            _cookieAnalyzer = cookieAnalyzer;
            _headersAnalyzer = headersAnalyzer;
            _bodyAnalyzer = bodyAnalyzer;
            _config = config;
            _logLevel = _config.GetLoggingLevelValue("agent.logger.level");
            _config.ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// The log level is read again only when its key is among the changed keys. Both scan
        /// switches are read again on every change event, whatever keys changed.
        /// </summary>
        private void OnConfigChanged(object sender, DalteNo.Configurations.ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("agent.logger.level"))
            {
                _logLevel = _config.GetLoggingLevelValue("agent.logger.level");
            }

            _responseBodyAnalysisEnabled = _config.GetBoolValue("assess.enable_scan_response");
            _responseHeaderAnalysisEnabled = _config.GetBoolValue("assess.enable_scan_headers");
        }

        /// <summary>
        /// A null response yields an empty list. Findings are added in a fixed order: body
        /// findings, then header findings, then cookie findings. A disabled group adds nothing.
        /// </summary>
        public List<FindingSensors> Analyze(ResponseDefinition response)
        {
            var responseFindingsList = new List<FindingSensors>();

            if (response == null)
            {
                return responseFindingsList;
            }

            // Server headers are appended to the response's own header list, so the header and
            // cookie analyzers below see them. If ResponseHeaders is null, the null-conditional
            // skips the merge and the server headers go nowhere.
            var serverHeaders = _serverHeadersProvider.GetServerHeaders();
            if (serverHeaders != null)
            {
                response.ResponseHeaders?.AddRange(serverHeaders);
            }
            
            // The trace messages are built inside lambdas, so the strings are only formed when the
            // logger asks for them.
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
                    // The preview is capped at 80 characters. For example, a 200-character body
                    // logs "Response[200]:" with its first 80 characters, while a 30-character
                    // body logs all 30.
                    Logger.Trace(() => $"Response[{response.ResponseBody.Length}]: '{response.ResponseBody.Substring(0, Math.Min(response.ResponseBody.Length, 80))}...'");
                }
            }
            
            if (_responseBodyAnalysisEnabled)
            {
                var responseBodyFindings = _bodyAnalyzer.Analyze(response);
                responseFindingsList.AddRange(responseBodyFindings);
            }
            
            // Header and cookie findings share the one header-scan switch, so turning it off
            // suppresses both.
            if (_responseHeaderAnalysisEnabled)
            {
                var headerFindings = _headersAnalyzer.Analyze(response);
                var cookieFindings = _cookieAnalyzer.Analyze(response);
                responseFindingsList.AddRange(headerFindings);
                responseFindingsList.AddRange(cookieFindings);
            }

            return responseFindingsList;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }


    }
}
