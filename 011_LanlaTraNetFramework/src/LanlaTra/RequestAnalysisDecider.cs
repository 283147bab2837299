/*
 * Decides for each request whether the agent analyzes it, based on which of the assess, protect
 * and inventory modes the configuration enables. Decide runs a fixed chain of rejections: all
 * modes off; for GET only, framework paths, static files and Accept headers limited to image, CSS
 * or script; then sampling when it applies; then URL exclusions. It logs a metric naming whichever
 * check stopped the request, or "Analyzed" if none did.
 */
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Sensors.Exclusions;
using System;
using System.Web;
using IO = System.IO;

namespace LanlaTra
{
    public class RequestAnalysisDecider
    {
        /// <summary>
        /// The derived flags are computed once in the constructor, so setting this later changes
        /// the exclusion checks but not the all-off or sampling decisions.
        /// </summary>
        public bool InAssessMode { get; set; }
        public bool InDefendMode { get; private set; }
        private bool _allModesOff = true;
        private readonly AppInfo _application;
        private bool _useSamplingSettings;
        private readonly ExclusionManager _exclusionManager;

        public RequestAnalysisDecider(Config config, AppInfo application)
        {
            _application = application;
            _exclusionManager = ExclusionManager.Instance;
            Update(config);
        }

        private void Update(Config config)
        {
            InAssessMode = config.GetBoolValue("assess.enable");
            InDefendMode = config.GetBoolValue("protect.enable");
            bool inventoryEnable = config.GetBoolValue("inventory.enable");
            // Inventory mode counts only here and in the sampling decision; it has no property of
            // its own.
            _allModesOff = !(InAssessMode || InDefendMode || inventoryEnable);
            // Sampling applies only when protect is off. Assess or inventory alone samples, but
            // assess plus protect analyzes every request that passes the other checks.
            _useSamplingSettings = !InDefendMode && (InAssessMode || inventoryEnable);
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins, so a request rejected as a
        /// static file is logged as StaticFile even if it would also be path-excluded.
        /// </summary>
        public bool Decide(HttpRequestBase httpRequest)
        {
            if (_allModesOff)
            {
                MetricsUtil.LogMetric(name: "RequestAnalysis", key: "AnalysisOff", _application.RealAppName, "url", httpRequest.Url?.PathAndQuery);
                return false;
            }

            // The framework, static-file and Accept-header shortcuts apply only to GET, so a POST
            // to a .css path still goes on to sampling and exclusions.
            if (httpRequest.HttpMethod == "GET")
            {
                if (IsFrameworkPath(httpRequest))
                {
                    MetricsUtil.LogMetric(name: "RequestAnalysis", key: "FrameworkPath", _application.RealAppName, "url", httpRequest.Url?.PathAndQuery);
                    return false;
                }
                if (IsStaticFile(httpRequest))
                {
                    MetricsUtil.LogMetric(name: "RequestAnalysis", key: "StaticFile", _application.RealAppName, "url", httpRequest.Url?.PathAndQuery);
                    return false;
                }
                if (IsOnlySafeAcceptHeaders(httpRequest))
                {
                    MetricsUtil.LogMetric(name: "RequestAnalysis", key: "SafeAcceptHeader", _application.RealAppName, "url", httpRequest.Url?.PathAndQuery);
                    return false;
                }
            }

            if (_useSamplingSettings)
            {
                // Sampling sees the method, path, query and content length; a request it does not
                // pick is rejected before exclusions are consulted.
                if (!Model.Sampling.RequestSampling.ShouldRequestBeAnalyzed(httpRequest.HttpMethod, httpRequest.Url?.AbsolutePath, httpRequest.Url.Query, httpRequest.ContentLength))
                {
                    MetricsUtil.LogMetric(name: "RequestAnalysis", key: "NotSampled", _application.RealAppName, "url", httpRequest.Url.PathAndQuery);
                    return false;
                }
            }

            if (IsPathIgnored(httpRequest.Url?.AbsolutePath))
            {
                MetricsUtil.LogMetric(name: "RequestAnalysis", key: "PathExcluded", _application.RealAppName, "url", httpRequest.Url?.PathAndQuery);
                return false;
            }

            MetricsUtil.LogMetric(name: "RequestAnalysis", key: "Analyzed", _application.RealAppName, "url", httpRequest.Url?.PathAndQuery);

            return true;
        }

        /// <summary>
        /// With both assess and defend on, a path is ignored only if it is excluded in both modes.
        /// With one mode on, exclusion in that mode is enough; with neither on, nothing is ignored.
        /// </summary>
        private bool IsPathIgnored(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (InAssessMode && IsPathExcluded(path, ExclusionMode.Assess))
            {
                if (!InDefendMode || (InDefendMode && IsPathExcluded(path, ExclusionMode.Defend)))
                {
                    Logging.Log(LoggingLevel.Debug, () => "ResponseData will not be collected for:" + path + " (matched exclusion)");
                    return true;
                }
            }

            if (InDefendMode && IsPathExcluded(path, ExclusionMode.Defend))
            {
                if (!InAssessMode || (InAssessMode && IsPathExcluded(path, ExclusionMode.Assess)))
                {
                    Logging.Log(LoggingLevel.Debug, () => "ResponseData will not be collected for:" + path + " (matched exclusion)");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A path counts as excluded only when the manager has URL exclusions covering all rules
        /// for the mode and reports the path disabled by URL. Without a manager, nothing is
        /// excluded.
        /// </summary>
        private bool IsPathExcluded(string path, ExclusionMode mode)
        {
            if (_exclusionManager == null)
            {
                return false;
            }

            return _exclusionManager.HasUrlExclusionsForAllRules(mode)
        && _exclusionManager.IsDisabledByUrl(mode, null, path);
        }

        /// <summary>
        /// Ordinal comparisons are case-sensitive, so "/Bundles/" and "Trace.axd" are not treated
        /// as framework paths.
        /// </summary>
        private static bool IsFrameworkPath(HttpRequestBase request)
        {
            string requestPath = request.FilePath;
            if (requestPath.StartsWith("/bundles/", StringComparison.Ordinal))
            {
                return true;
            }
            if (requestPath.EndsWith("trace.axd", StringComparison.Ordinal))
            {
                return true;
            }
            if (requestPath.EndsWith("ScriptResource.axd", StringComparison.Ordinal))
            {
                return true;
            }
            if (requestPath.EndsWith("WebResource.axd", StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Array.IndexOf matches extensions exactly, including case, so "logo.PNG" is not counted
        /// as static.
        /// </summary>
        private static readonly string[] STATIC_EXTENSIONS = { ".js", ".css", ".gif", ".png", ".jpg", ".jpeg", ".icon", ".svg", ".pdf", ".eot", ".ttf", ".axd", ".woff" };
        private static readonly string[] COMMON_DYNAMIC_EXTENSIONS = { ".aspx", ".asp", ".html", ".htm", ".php" };

        private static bool IsStaticFile(HttpRequestBase request)
        {
            // Uploads, extra path info after the file name, or any query string make the request
            // count as dynamic whatever its extension.
            if (request.Files.Count > 0)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(request.PathInfo))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(request.Url?.Query))
            {
                return false;
            }

            string ext = IO.Path.GetExtension(request.FilePath);

            if (!string.IsNullOrEmpty(ext))
            {
                if (Array.IndexOf(COMMON_DYNAMIC_EXTENSIONS, ext) >= 0)
                {
                    return false;
                }
                if (Array.IndexOf(STATIC_EXTENSIONS, ext) >= 0)
                {
                    return true;
                }
            }

            // An extension in neither list, or no extension at all, is treated as not static.
            return false;
        }

        private static bool IsOnlySafeAcceptHeaders(HttpRequestBase request)
        {
            var acceptHeaders = request.AcceptTypes;
            if (acceptHeaders == null || acceptHeaders.Length == 0)
            {
                return false;
            }

            // can only be safe if ALL the Accept headers are on this list of safe ones
            return Array.TrueForAll(acceptHeaders, acceptType =>
                acceptType.Equals("text/css", StringComparison.OrdinalIgnoreCase)
                || acceptType.Equals("text/javascript", StringComparison.OrdinalIgnoreCase)
                || acceptType.StartsWith("image/", StringComparison.Ordinal));
        }
    }
}
