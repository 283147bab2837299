/*
 * Decides, for each ASP.NET request, whether the agent should analyze it, build a response record
 * and capture the full body. Settings are read in UpdateConfiguration, which the constructor
 * calls. Decide then runs a sequence of exclusion checks: a caller-supplied flag, classic-pipeline
 * path rules, request content type, .axd files, a configured regex, and a shared prefix list
 * filled by AddIgnorePathUrl. Every failed check returns a shared analyze-without-capture
 * instance, and only a request passing all of them gets a decision built from the configured
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra;
using LanlaTra.Protect;

namespace LanlaTraNetFramework.WebModule
{
    public class ResponseCaptureDecider
    {
        private readonly IProtectManager protectManager;
        /// <summary>
        /// Shared by all deciders. AddIgnorePathUrl swaps in a new list instead of changing this
        /// one, so a loop in IsPathABadRedirect over the previous list is unaffected.
        /// </summary>
        private static List<string> ignorePathUrls = new List<string>();
        private static readonly ResponseCaptureDecision doNothingDecision = new ResponseCaptureDecision(false, false, false);
        //this is an optimization to avoid object creation when the agent is doing nothing for this request
        private static readonly ResponseCaptureDecision analyzeButDontCaptureDecision = new ResponseCaptureDecision(true, false, false);

        private readonly bool _usingIPM;
        private readonly IFile _file;

        #region User Configuration
        
        private Regex whitelistRegex;
        private bool responseDataEnabled;
        private bool isFullCaptureRequired;

        #endregion

        public ResponseCaptureDecider(IConfig config, bool usingIPM, IFile fileSystem, IProtectManager protectManager)
        {
            _usingIPM = usingIPM;
            _file = fileSystem;
            this.protectManager = protectManager;
            
            UpdateConfiguration(config);
        }

        public void UpdateConfiguration(IConfig config)
        {
            var isProtectionEnabled = config.GetBoolValue("protect.enable");
            var isAssessmentEnabled = config.GetBoolValue("assess.enable");
            var isScanningEnabled = isAssessmentEnabled && config.GetBoolValue("assess.enable_scan_response");
            // Assess needs captured data when response or header scanning is on. For example,
            // assess.enable=true with only enable_scan_headers=true sets this true but leaves
            // isScanningEnabled false.
            var assessCaptureRequired = isScanningEnabled || (isAssessmentEnabled && config.GetBoolValue("assess.enable_scan_headers"));
            
            responseDataEnabled = isProtectionEnabled || 
                                  config.GetBoolValue("inventory.enable") || 
                                  assessCaptureRequired;


            // A full body capture is needed for response scanning or when the protect manager asks
            // for it. When response data is disabled, isFullCaptureRequired is left unchanged.
            if (responseDataEnabled) 
            {
                isFullCaptureRequired = isScanningEnabled || protectManager.NeedsToAnalyzeFullResponses();
            }

            var whitelistRegexString = config.GetStringValue("agent.dotnet.web_module_whitelist");
            // An empty setting turns the regex check off; any other value is compiled once and
            // used by IsUrlWhitelisted.
            if (string.IsNullOrEmpty(whitelistRegexString))
            {
                whitelistRegex = null;
            }
            else
            {
                whitelistRegex = new Regex(whitelistRegexString, RegexOptions.Compiled);
            }
        }

        public static void AddIgnorePathUrl(string path)
        {
            // Duplicate paths are ignored; a new path is added to a copy that replaces the shared
            // list.
            if (!ignorePathUrls.Contains(path))
            {
                ignorePathUrls = new List<string>(ignorePathUrls)
                {
                    path
                };
            }
        }

        /// <summary>
        /// The cheap checks run before the file lookup and the regex match. The final decision
        /// passes true followed by responseDataEnabled and isFullCaptureRequired.
        /// </summary>
        public ResponseCaptureDecision Decide(HttpContextBase httpContext, bool _shouldAnalyzeRequest = true)
        {
            if (!_shouldAnalyzeRequest)
            {
                return doNothingDecision;
            }

            if (httpContext == null)
            {
                return analyzeButDontCaptureDecision;
            }

            if (httpContext.Request == null)
            {
                return analyzeButDontCaptureDecision;
            }

            if (!ValidateRequestAuthenticatedUser(httpContext.Request))
            {
                return analyzeButDontCaptureDecision;
            }

            if (!ShouldAnalyzeContentType(httpContext.Request.ContentType))
            {
                return analyzeButDontCaptureDecision;
            }

            if (IsRequestInWhitelist(httpContext.Request))
            {
                return analyzeButDontCaptureDecision;
            }

            if (!IsPathABadRedirect(httpContext.Request))
            {
                return analyzeButDontCaptureDecision;
            }

            return new ResponseCaptureDecision(true, responseDataEnabled, isFullCaptureRequired);
        }

        /// <summary>
        /// Checks the request's content type, not the response's. "text/html" is accepted at once.
        /// Image, audio, video and font types, any type ending in /javascript, and CSS, zip and PDF
        /// are rejected. Anything else, such as "application/json", is accepted.
        /// </summary>
        private static bool ShouldAnalyzeContentType(string contentType)
        {
            contentType = contentType.ToLower();

            if (contentType == "text/html")
            {
                return true;
            }

            // Not worth loading entire buffers for any of these types, so we check first
            if (contentType.StartsWith("image/", StringComparison.Ordinal) ||
                contentType.EndsWith("/javascript", StringComparison.Ordinal) ||
                contentType.StartsWith("audio/", StringComparison.Ordinal) ||
                contentType.StartsWith("video/", StringComparison.Ordinal) ||
                contentType.StartsWith("font/", StringComparison.Ordinal))
            {
                return false;
            }

            switch (contentType)
            {
                case "text/css":
                case "application/zip":
                case "application/pdf":
                    return false;
                default:
                    return true;
            }
        }

        private bool ValidateRequestAuthenticatedUser(HttpRequestBase request)
        {
            // Under the integrated pipeline every request passes. Under the classic pipeline the
            // root path and any path that does not map to an existing file are excluded.
            if (_usingIPM)
            {
                return true;
            }

            var path = request.Path;
            if (path == "/")
            {
                Logging.LogVerbose(() => $"ResponseData will not be collected for:{request.Url} (root redirect under CPM)");
                return false;
            }

            var fullRequestPath = request.MapPath(path);

            if (!_file.Exists(fullRequestPath))
            {
                Logging.LogVerbose(() => $"ResponseData will not be collected for:{request.Url} (file DNE under CPM)");
                return false;
            }

            return true;
        }

        private bool IsRequestInWhitelist(HttpRequestBase request)
        {
            // A request matching either the .axd rule or the configured regex is analyzed without
            // capture.
            return IsRequestBadExtension(request) || IsUrlWhitelisted(request);
        }

        private bool IsUrlWhitelisted(HttpRequestBase request)
        {
            // The regex is matched against FilePath, so the query string takes no part in the
            // match.
            if (whitelistRegex != null && whitelistRegex.IsMatch(request.FilePath))
            {
                Logging.LogVerbose(() => $"ResponseData will not be collected for:{request.Url} (matched whitelist)");

                return true;
            }

            return false;
        }

        private static bool IsRequestBadExtension(HttpRequestBase request)
        {
            if(PathUtil.GetFileExtension(request.FilePath) == ".axd")
            {
                return true;
            }

            return false;
        }

        private static bool IsPathABadRedirect(HttpRequestBase request)
        {
            // Matching is by prefix: an entry "/api" excludes "/api/x" and also "/apiary". Null
            // entries are skipped.
            if (ignorePathUrls.Count > 0)
            {
                foreach (var ignorePath in ignorePathUrls)
                {
                    if (ignorePath != null && request.Path.StartsWith(ignorePath))
                    {
                        Logging.LogVerbose(() => $"ResponseData will not be collected for IgnorePathUrls [{ignorePath}]" +
                                                 $" for URL- {request.Path}");
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
