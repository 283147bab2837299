/*
 * Decides per request whether the response should be captured, and which analyses the captured
 * data feeds. The constructor reads configuration once into readonly flags, an optional compiled
 * path pattern and a maximum path length chosen by the framework quirks version, so Decide reads
 * no settings itself. Decide returns one of two shared decisions unless all three checks pass in
 * order: pipeline mode and path, content type, then file path. Only in that case does it build a
 * new decision carrying both configured flags.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.Model;
using LanlaTra.Utilities;
using LanlaTraNetFramework.Framework;

namespace LanlaTra.AspNet.Framework.Pipeline.ResponseCapture
{
    /// <summary>
    /// Determines whether the agent should capture the response body (or other downstream data)
    /// and analyze it for ResponseDef creation
    /// </summary>
    public partial class ResponseCaptureDecider : IResponseCaptureDecider
    {
        /// <summary>
        /// Static, so one logger is shared by every instance.
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ResponseCaptureDecider));

        // pre-allocate these decisions, since we'll return them frequently
        private static readonly LanlaTra.Model.ResponseCaptureDecision NoAnalysisDecision = new LanlaTra.Model.ResponseCaptureDecision(false, false, false);
        /// <summary>
        /// Marks the request as analyzed, with no response definition and no body capture.
        /// </summary>
        private static readonly LanlaTra.Model.ResponseCaptureDecision NoCaptureDecision = new LanlaTra.Model.ResponseCaptureDecision(true, false, false);

        /// <summary>
        /// When false, the path and file-system checks are skipped entirely.
        /// </summary>
        private readonly bool _usingIntegratedPipelineMode;
        private readonly IFileWrap _fileWrap;
        /// <summary>
        /// Stays null when the setting is blank or its pattern fails to compile; the allowlist
        /// check is then skipped.
        /// </summary>
        private readonly Regex _requestPathAllowList;

        /// <summary>
        /// protect.enable || inventory.enable || capture response body || (assess.enable && assess.enable_scan_headers);
        /// </summary>
        private readonly bool _shouldCreateResponseDef;

        /// <summary>
        /// assess.enable && assess.enable_scan_response;
        /// </summary>
        private readonly bool _shouldCaptureResponseBody;

        /// <summary>
        /// Upper bound on request.Path length, applied only in integrated pipeline mode.
        /// </summary>
        private readonly int _maxPathLength;

        /// <summary>
        /// Determines whether the agent should copy and capture the ResponseStream.
        /// </summary>
        /// <param name="config">Default ConfigurationManager settings for Telrario.NET</param>
        /// <param name="fileWrap">Instance of IFileWrap</param>
        /// <param name="httpRuntime">http runtime details</param>
        public ResponseCaptureDecider(IConfiguration config, IFileWrap fileWrap,
                                      IHttpRuntime httpRuntime,
                                      IFrameworkQuirksVersionHelper frameworkVersionHelper)
        {
            _fileWrap = fileWrap;

            _usingIntegratedPipelineMode = httpRuntime.UsingIntegratedPipeline;

            var protect = config.GetBoolValue("protect.enable");
            var assess = config.GetBoolValue("assess.enable");

            // Both settings must be true; for example, assess.enable false disables body capture
            // whatever scan_response says.
            _shouldCaptureResponseBody =
                assess &&
                config.GetBoolValue("assess.enable_scan_response");

            // Body capture forces a response definition: with protect and inventory off, assess on
            // and scan_response on, both flags end up true.
            _shouldCreateResponseDef =
                protect ||
                config.GetBoolValue("inventory.enable") ||
                _shouldCaptureResponseBody ||
                (assess && config.GetBoolValue("assess.enable_scan_headers"));

            var pattern = config.GetStringValue("agent.dotnet.web_module_allowlist");
            if (!string.IsNullOrWhiteSpace(pattern))
            {
                try
                {
                    // The pattern is compiled once here and then matched against the file path of
                    // each request that reaches the last check.
                    _requestPathAllowList = new Regex(pattern, RegexOptions.Compiled);
                }
                catch (Exception e)
                {
                    // The constructor does not rethrow, so a bad pattern leaves the field null and
                    // excludes no paths.
                    Logger.Error("Error parsing pattern from telrario.agent.dotnet.web_module_allowlist.  Please check that it's a valid regex pattern.  The web module allowlist will be ignored");
                    Logger.Error($"Error: {e}");
                }
            }

            // long paths are only allowed above quirks version 4.6.1
            if (frameworkVersionHelper.TryGetQuirksVersion(out var version)
                && version > new Version(4, 6, 1))
            {
                // The comparison is strict, so a quirks version of 4.6.1 itself still gets the 260
                // limit, while 4.7.2 gets this one.
                _maxPathLength = 32_767; // according to microsoft as of 2021-10-21
            }
            else
            {
                // This is also the result when the quirks version cannot be read.
                _maxPathLength = 260; // according to microsoft as of 2021-10-21
            }
        }

        /// <inheritdoc />
        public LanlaTra.Model.ResponseCaptureDecision Decide(HttpContextBase httpContext, bool shouldAnalyzeRequest)
        {
            // short circuit when the request is not analyzed
            if (!shouldAnalyzeRequest)
            {
                // Takes precedence over a null context, so unanalyzed requests never reach the
                // other checks.
                return NoAnalysisDecision;
            }

            var request = httpContext?.Request;
            if (request == null)
            {
                // A missing context or request still counts as analyzed but captures nothing.
                return NoCaptureDecision;
            }

            // The && chain short-circuits, so the content-type and file-path checks run only after
            // the pipeline check, including its file lookup, succeeds.
            return
                DecideBasedOnPipelineModeAndPath(httpContext.Request) &&
                DecideBasedOnContentType(httpContext.Request.ContentType) &&
                DecideBasedOnFilePath(httpContext.Request)
                    // final success return
                    ? new LanlaTra.Model.ResponseCaptureDecision(true, _shouldCreateResponseDef, _shouldCaptureResponseBody)
                    : NoCaptureDecision;
        }

        private static bool DecideBasedOnContentType(string contentType)
        {
            // Lower-casing makes the checks below case-insensitive; for example, "Image/PNG"
            // becomes "image/png" and is rejected.
            contentType = contentType.ToLower();

            // Exact match only; "text/html; charset=utf-8" is not equal here, but no later rule
            // excludes it, so it still returns true.
            if (contentType == "text/html")
                return true;

            if (contentType.StartsWith("image/", StringComparison.Ordinal))
                return false;

            // Covers both "text/javascript" and "application/javascript".
            if (contentType.EndsWith("/javascript", StringComparison.Ordinal))
                return false;

            if (contentType.StartsWith("audio/", StringComparison.Ordinal))
                return false;

            if (contentType.StartsWith("video/", StringComparison.Ordinal))
                return false;

            if (contentType.StartsWith("font/", StringComparison.Ordinal))
                return false;

            if (contentType == "text/css" ||
                contentType == "application/zip" ||
                contentType == "application/pdf")
                return false;

            // Any type not excluded above, including an empty string, allows capture.
            return true;
        }

        private bool DecideBasedOnPipelineModeAndPath(HttpRequestBase request)
        {
            // outside of integrated pipeline mode, return true without calculations
            if (!_usingIntegratedPipelineMode)
            {
                // Classic pipeline mode needs no path mapping or file lookup.
                return true;
            }

            var path = request.Path;

            // this most commonly occurs when CPM, integrated pipeline mode and no welcome page are all set up
            if (path == "/")
            {
                Logger.Trace(() => $"ResponseData will not be collected for:{request.Unvalidated.RawUrl} (root redirect under CPM)");
                return false;
            }

            // Checked before the character check and mapping, so overlong paths never reach
            // TryMapPath.
            if (path.Length > _maxPathLength)
            {
                Logger.Trace(() => $"ResponseData will not be collected for:{request.Unvalidated.RawUrl} (path too long)");
                return false;
            }

            if (PathUtil.HasInvalidPathChars(path))
            {
                Logger.Trace(() => $"ResponseData will not be collected for:{request.Unvalidated.RawUrl} (path has invalid chars)");
                return false;
            }

            // Both a failed mapping and a successful mapping that yields null reject the request.
            if (!TryMapPath(path, request, out var filePath)
                || filePath == null)
            {
                Logger.Trace(() => $"ResponseData will not be collected for:{request.Unvalidated.RawUrl} (path is not of legal form)");
                return false;
            }

            // The mapped physical file must exist, checked through _fileWrap; otherwise nothing is
            // captured.
            if (!_fileWrap.Exists(filePath))
            {
                Logger.Trace(() => $"ResponseData will not be collected for:{request.Unvalidated.RawUrl} (file DNE under CPM)");
                return false;
            }

            return true;
        }

        private bool DecideBasedOnFilePath(HttpRequestBase request)
        {
            // if it is an axd file, don't capture any response data, we don't analyze these files.
            var fileExtension = PathUtil.GetFileExtension(request.FilePath);
            // Requests whose file path ends in .axd are rejected before the allowlist is
            // consulted.
            if (fileExtension == ".axd")
            {
                return false;
            }

            // if it matches the optional path allowlist
            if (_requestPathAllowList != null
                && _requestPathAllowList.IsMatch(request.FilePath))
            {
                // A match here excludes the request from capture rather than permitting it.
                Logger.Trace(() => $"ResponseData will not be collected for:{request.RawUrl} (matched allow list)");
                return false;
            }

            return true;
        }
    }
}
