/*
 * Decides, for each request, whether to capture the response and how much of it. The constructor
 * turns the protect, assess, inventory and whitelist settings into fixed flags. Decide runs the
 * request through a chain of filters and returns a shared early-exit decision at the first one
 * that fails; only a request that passes all of them gets the configured flags. The ignore-path
 * list is static, so a path added through AddIgnorePathUrl applies to every instance.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra;
using LanlaTra.Protect;
using LanlaTraNetFramework.Abstractions;
using NLog;

namespace LanlaTraNetFramework.WebModule
{
    public class ResponseCaptureDecider
    {
        /// <summary>
        /// Shared decisions reused for every early exit, so a rejected request allocates nothing.
        /// </summary>
        private static readonly ResponseCaptureDecision _responseCaptureDecisionWithHeadersOnly = new ResponseCaptureDecision(false, false, false);
        private static readonly ResponseCaptureDecision _responseCaptureDecisionWithoutBodyAndHeaders = new ResponseCaptureDecision(true, false, false);
        private static List<string> _ignorePathUrls = new List<string>();

        private readonly bool _integratedPipeline;
        private readonly IFile _fileSystem;
        private readonly Regex _whitelistRegex;
        private readonly bool _collectRequestInfo;
        private readonly bool _shouldCollectResponseBody;

        public ResponseCaptureDecider(
            IConfiguration config,
            IFile fileSystem,
            IProtectManager protectManager,
            IHttpRuntime httpRuntime)
        {
            _fileSystem = fileSystem;
            _integratedPipeline = httpRuntime.UsingIntegratedPipeline;

            bool protectModeEnabled = config.GetBoolValue("protect.enable");
            bool assessModeEnabled = config.GetBoolValue("assess.enable");
            bool assessResponsesEnabled = assessModeEnabled && config.GetBoolValue("assess.enable_scan_response");
            // Either scan flag turns on header collection, so response scanning implies header
            // scanning; both require assess.enable.
            bool assessHeadersEnabled = assessModeEnabled && (assessResponsesEnabled || config.GetBoolValue("assess.enable_scan_headers"));
            _collectRequestInfo = protectModeEnabled || config.GetBoolValue("inventory.enable") || assessHeadersEnabled;
            if (_collectRequestInfo)
            {
                // Stays false whenever no request info is collected, so the body is never captured
                // without it. For example, with assess on, only scan_headers set and protect off,
                // request info is collected but the body is captured only if the protect manager
                // needs full responses.
                _shouldCollectResponseBody = assessResponsesEnabled || protectManager.NeedsToAnalyzeFullResponses();
            }
            string regex = config.GetStringValue("agent.dotnet.web_module_whitelist");
            // An empty or missing setting means no whitelist filtering.
            _whitelistRegex = string.IsNullOrEmpty(regex) ? null : new Regex(regex, RegexOptions.Compiled);
        }

        public static void AddIgnorePathUrl(string path)
        {
            if (!_ignorePathUrls.Contains(path))
            {
                // Builds a new list and swaps the reference instead of adding in place, so a
                // foreach in ShouldFileAnalyze_IISExpress over the old list never sees it change
                // mid-loop. A path already present is not added again.
                _ignorePathUrls = new List<string>(_ignorePathUrls) { path };
            }
        }

        public ResponseCaptureDecision Decide(HttpContextBase httpContext, bool _shouldAnalyzeRequest = true)
        {
            // A false flag returns the all-false decision before any null check, so httpContext
            // may be null here.
            if (!_shouldAnalyzeRequest)
            {
                return _responseCaptureDecisionWithHeadersOnly;
            }
            if (httpContext == null)
            {
                return _responseCaptureDecisionWithoutBodyAndHeaders;
            }

            if (httpContext.Request == null)
            {
                return _responseCaptureDecisionWithoutBodyAndHeaders;
            }

            if (!ShouldAnalyze(httpContext.Request))
            {
                return _responseCaptureDecisionWithoutBodyAndHeaders;
            }

            if (!ShouldAnalyzeResponseWrite(httpContext.Request.ContentType))
            {
                return _responseCaptureDecisionWithoutBodyAndHeaders;
            }

            if (!ShouldAnalyzeAgainstWhitelist(httpContext.Request))
            {
                return _responseCaptureDecisionWithoutBodyAndHeaders;
            }

            if (!ShouldFileAnalyze_IISExpress(httpContext.Request))
            {
                return _responseCaptureDecisionWithoutBodyAndHeaders;
            }
            // Reached only after every filter passes; the last two arguments carry the flags
            // computed in the constructor.
            return new ResponseCaptureDecision(true, _collectRequestInfo, _shouldCollectResponseBody);
        }

        private static bool ShouldAnalyzeResponseWrite(string contentType)
        {
            // Works on the request's content type after lowercasing it. "Image/PNG" becomes
            // "image/png" and is rejected, but "text/css; charset=utf-8" is not equal to
            // "text/css" and so returns true, as does any unlisted type.
            contentType = contentType.ToLower();
            if (contentType == "text/html")
            {
                return true;
            }
            if (contentType.StartsWith("image/", StringComparison.Ordinal) ||
                contentType.EndsWith("/javascript", StringComparison.Ordinal) ||
                contentType.StartsWith("audio/", StringComparison.Ordinal) ||
                contentType.StartsWith("video/", StringComparison.Ordinal) ||
                contentType.StartsWith("font/", StringComparison.Ordinal) ||
                contentType == "text/css" ||
                contentType == "application/zip" ||
                contentType == "application/pdf")
            {
                return false;
            }
            return true;
        }


        private bool ShouldAnalyze(HttpRequestBase request)
        {
            bool isIIS = _integratedPipeline;
            // Outside the integrated pipeline these checks are skipped and every request passes.
            if (isIIS)
            {
                var path = request.Path;
                if (path == "/")
                {
                    Logging.LogVerbose(() => string.Format("ResponseData will not be collected for:{0} (root redirect under CPM)", request.Url));
                    return false;
                }

                // Maps the virtual path to disk; a request with no physical file behind it is not
                // captured.
                string filePath = request.MapPath(path);
                if (!_fileSystem.Exists(filePath))
                {
                    Logging.LogVerbose(() => string.Format("ResponseData will not be collected for:{0} (file DNE under CPM)", request.Url));
                    return false;
                }
            }

            return true;
        }

        private bool ShouldAnalyzeAgainstWhitelist(HttpRequestBase request)
        {
            // .axd resources are rejected even with no whitelist. With a whitelist, IsMatch only
            // needs the pattern to match somewhere in FilePath, not the whole path.
            if (PathUtil.GetFileExtension(request.FilePath) == ".axd")
            {
                return false;
            }

            if (_whitelistRegex != null && !_whitelistRegex.IsMatch(request.FilePath))
            {
                Logging.LogVerbose(() => string.Format("ResponseData will not be collected for:{0} (matched whitelist)", request.Url));
                return false;
            }
            return true;
        }

        private static bool ShouldFileAnalyze_IISExpress(HttpRequestBase request)
        {
            if (_ignorePathUrls.Count > 0)
            {
                foreach (string ignorePath in _ignorePathUrls)
                {
                    // This is a plain prefix match, so an entry "/static" skips both
                    // "/static/app.js" and "/staticfiles/x". Null entries are ignored, and the
                    // first match ends the search.
                    if (ignorePath != null && request.Path.StartsWith(ignorePath))
                    {
                        Logging.LogVerbose(() => "ResponseData will not be collected for IgnorePathUrls [" + ignorePath + "] for URL- " + request.Path);
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
