/*
 * Decides for each System.Web request whether it gets full analysis. The constructor reads the
 * assess, protect and inventory settings into two flags. Decide then applies filters in order:
 * analysis switched off; for GET requests only, framework paths, static files and Accept headers
 * limited to images, scripts or styles; sampling; and URL exclusions. It stops at the first filter
 * that matches. Every outcome, including acceptance, is logged as a RequestAnalysis metric with
 * its reason and the request's path and query.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo;
using LanlaTra.AspNet.Framework;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.Product.Shared.Exclusions;
using LanlaTra.Utilities;
using LanlaTra.Model.Sampling;

namespace LanlaTraNetFramework.Sensors
{
    public class RequestAnalysisDecider : IRequestAnalysisDecider
    {
        private string _appName;
		
		private readonly RequestSampling _requestSampling;

		private readonly IExclusionManager _exclusionManager;

		public bool InAssessMode { get; set; }

		public bool InProtectMode { get; private set; }

		private bool _shouldCollectDataOnlyForRequestSkimming = true;

		private bool _shouldSkimResponse;

		private static readonly string[] DataCapturedFileExtensions =
		{
			".js",
			".css",
			".gif",
			".png",
			".jpg",
			".jpeg",
			".icon",
			".svg",
			".pdf",
			".eot",
			".ttf",
			".axd",
			".woff"
		};

		/// <summary>
		/// IsStaticFile checks this list before DataCapturedFileExtensions, so pages with these
		/// extensions are never classed as static.
		/// </summary>
		private static readonly string[] _assessResponseCapturedFileExtensions =
		{
			".aspx",
			".asp",
			".html",
			".htm",
			".php"
		};

        public RequestAnalysisDecider(IConfiguration config, StartupContext startupContext, RequestSampling sampling, IExclusionManager exclusionManager)
        {
            _appName = startupContext.ApplicationName;
            _requestSampling = sampling;
            _exclusionManager = exclusionManager;
            InitAttributes(config);
        }

		private void InitAttributes(IConfiguration config)
		{
			InAssessMode = config.GetBoolValue("assess.enable");
			InProtectMode = config.GetBoolValue("protect.enable");
			bool inventoryEnabled = config.GetBoolValue("inventory.enable");
			// With all three settings off, every request is rejected as AnalysisOff. Sampling
			// applies only when protect is off and assess or inventory is on. For example, assess
			// on with protect on leaves _shouldSkimResponse false, so sampling is skipped.
			_shouldCollectDataOnlyForRequestSkimming = !InAssessMode && !InProtectMode && !inventoryEnabled;
			_shouldSkimResponse = !InProtectMode && (InAssessMode || inventoryEnabled);
		}

		public bool Decide(RequestWrapper request) => Decide(request.HttpRequestBase);

		public bool Decide(System.Web.HttpRequestBase httpRequest)
		{
			if (_shouldCollectDataOnlyForRequestSkimming) {
				LogRequestAnalysis("AnalysisOff", httpRequest);
				return false;
			}
			// The static-content filters apply only to GET, so a POST to a .js path still goes on
			// to sampling and exclusions.
			if (httpRequest.HttpMethod == "GET") {
				if (IsFrameworkPath(httpRequest)) {
					LogRequestAnalysis("FrameworkPath", httpRequest);
					return false;
				}
				if (IsStaticFile(httpRequest)) {
					LogRequestAnalysis( "StaticFile", httpRequest);
					return false;
				}
				if (HasSafeAcceptHeaders(httpRequest)) {
					LogRequestAnalysis("SafeAcceptHeader", httpRequest);
					return false;
				}
			}
			if (_shouldSkimResponse && !_requestSampling.ShouldRequestBeAnalyzed(httpRequest.HttpMethod, httpRequest.Url?.AbsolutePath, httpRequest.Url?.Query, httpRequest.ContentLength))
			{
				LogRequestAnalysis("NotSampled", httpRequest);
				return false;
			}
			if (IsPathExcluded(httpRequest.Url?.AbsolutePath)) {
				LogRequestAnalysis("PathExcluded", httpRequest);
				return false;
			}
			LogRequestAnalysis("Analyzed", httpRequest);
			return true;
		}

		private void LogRequestAnalysis(string reason, System.Web.HttpRequestBase httpRequest)
		{
			MetricsUtil.LogMetric("RequestAnalysis", reason, _appName, "url", httpRequest.Url?.PathAndQuery);
		}

		/// <summary>
		/// When both modes are on, a path is excluded only if it is excluded for both modes. When
		/// only one mode is on, an exclusion for that mode is enough. For example, with both modes
		/// on and a path excluded only for Assess, the first block's inner check fails and the
		/// second block's outer check fails, so the result is false.
		/// </summary>
		private bool IsPathExcluded(string path)
		{
			if (string.IsNullOrEmpty(path)) {
				return false;
			}
			if (InAssessMode && IsDisabledByExclusion(path, ExclusionMode.Assess)) {
				if (!InProtectMode || IsDisabledByExclusion(path, ExclusionMode.Protect)) {
					Logging.LogVerbose(() => $"ResponseData will not be collected for:{path} (matched exclusion)");
					return true;
				}
			}
			if (InProtectMode && IsDisabledByExclusion(path, ExclusionMode.Protect)) {
				if (!InAssessMode || IsDisabledByExclusion(path, ExclusionMode.Assess)) {
					Logging.LogVerbose(() => $"ResponseData will not be collected for:{path} (matched exclusion)");
					return true;
				}
			}
			return false;
		}

		private bool IsDisabledByExclusion(string path, ExclusionMode mode)
		{
			if (_exclusionManager == null) {
				return false;
			}
			// Only exclusions that cover all rules count here. If the manager has none for the
			// mode, the result is false without matching the path.
			if (!_exclusionManager.HasUrlExclusionsForAllRules(mode)) {
				return false;
			}
			return _exclusionManager.IsDisabledByUrl(mode, null, path, out _);
		}

		/// <summary>
		/// Matching is ordinal and case-sensitive, so "/Bundles/x" is not treated as a framework
		/// path.
		/// </summary>
		private static bool IsFrameworkPath(System.Web.HttpRequestBase httpRequest)
		{
			var filePath = httpRequest.FilePath;
			if (filePath.StartsWith("/bundles/", StringComparison.Ordinal)) {
				return true;
			}
			if (filePath.EndsWith("trace.axd", StringComparison.Ordinal)) {
				return true;
			}
			if (filePath.EndsWith("ScriptResource.axd", StringComparison.Ordinal)) {
				return true;
			}
			if (filePath.EndsWith("WebResource.axd", StringComparison.Ordinal)) {
				return true;
			}
			return false;
		}

		private static bool IsStaticFile(System.Web.HttpRequestBase httpRequest)
		{
			// A request that uploads files or carries PathInfo or a query string is never static.
			// Otherwise its extension, as returned by PathUtil, must exactly match an entry in
			// DataCapturedFileExtensions.
			if (httpRequest.Files.Count > 0) {
				return false;
			}
			if (!string.IsNullOrEmpty(httpRequest.PathInfo) || !string.IsNullOrEmpty(httpRequest.Url?.Query)) {
				return false;
			}
			string fileExtension = PathUtil.GetFileExtension(httpRequest.FilePath);
			if (string.IsNullOrEmpty(fileExtension)) {
				return false;
			}
			if (Array.IndexOf(_assessResponseCapturedFileExtensions, fileExtension) >= 0) {
				return false;
			}
			if (Array.IndexOf(DataCapturedFileExtensions, fileExtension) >= 0) {
				return true;
			}
			return false;
		}

		private static bool HasSafeAcceptHeaders(System.Web.HttpRequestBase httpRequest)
		{
			string[] acceptTypes = httpRequest.AcceptTypes;
			if (acceptTypes == null || acceptTypes.Length == 0) {
				return false;
			}
			return Array.TrueForAll(acceptTypes, delegate (string accept)
			{
				if (!accept.Equals("text/css", StringComparison.OrdinalIgnoreCase) && !accept.Equals("text/javascript", StringComparison.OrdinalIgnoreCase)) {
					return accept.StartsWith("image/", StringComparison.Ordinal);
				}
				return true;
			});
		}
	}
}
