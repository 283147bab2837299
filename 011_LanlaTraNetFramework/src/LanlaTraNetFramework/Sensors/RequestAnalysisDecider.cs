using System;
using System.Linq;
using System.Web;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Sensors.Exclusions;
using LanlaTra.Model.Sampling;

namespace LanlaTraNetFramework.Sensors
{
	/// <summary>
	/// A class that decides whether a request should be collected and analyzed based on set criteria from
	/// the configuration.
	/// </summary>
	public class RequestAnalysisDecider
	{
		/// <summary>
		/// Flag set to true when the Agent is in Assess mode
		/// </summary>
		public bool InAssessMode
		{
			get => this.inAssessMode;
			set => this.inAssessMode = value;
		}

		/// <summary>
		/// Flag set to true when the Agent is in Protect mode
		/// </summary>
		public bool InProtectMode
		{
			get => this.inProtectMode;
			private set => this.inProtectMode = value;
		}

		/// <summary>
		/// File extensions to ignore
		/// </summary>
		private static readonly string[] excludeExtensions = { ".js", ".css", ".gif", ".png", ".jpg", ".jpeg", ".icon", ".svg", ".pdf", ".eot", ".ttf", ".axd", ".woff" };

		/// <summary>
		/// Page extensions to include
		/// </summary>
		private static readonly string[] includeExtensions = { ".aspx", ".asp", ".html", ".htm", ".php" };

		/// <summary>
		/// The app name, used to log metrics.
		/// </summary>
		private readonly string appName;

		/// <summary>
		/// If true no request is analyzed
		/// </summary>
		private bool analysisDisabled = true;

		/// <summary>
		/// Flag. Set to True when Protect is off and Assess or Inventory is on; requests are then sampled.
		/// </summary>
		private bool asyncOrIAST;

		/// <summary>
		/// Used for sampling requests.
		/// </summary>
		private readonly RequestSampling sampling;

		/// <summary>
		/// Exclusion manager
		/// </summary>
		private readonly IExclusionManager exclusionManager;

		private bool inAssessMode;

		private bool inProtectMode;

		/// <summary>
		/// Creates a Decider
		/// </summary>
		/// <param name="config">The config being used by the agent</param>
		/// <param name="appName">The name of the application</param>
		/// <param name="sampling">Used for sampling requests Analysis</param>
		/// <param name="exclusionManager">Manages URL exclusions</param>
		public RequestAnalysisDecider(IConfig config, string appName, RequestSampling sampling, IExclusionManager exclusionManager)
		{
			this.appName = appName;
			this.sampling = sampling;
			this.exclusionManager = exclusionManager;
			CheckConfig(config);
		}

		/// <summary>
		/// Gets the values in theconfig and determines whether analysis is disabled or not.
		/// </summary>
		/// <param name="config"></param>
		private void CheckConfig(IConfig config)
		{
			var assess = config.GetBoolValue("assess.enable");
			var protect = config.GetBoolValue("protect.enable");
			var inventory = config.GetBoolValue("inventory.enable");

			this.InAssessMode = assess;
			this.InProtectMode = protect;
			// Analysis is off only when Assess, Protect and Inventory are all disabled.
			analysisDisabled = !InAssessMode && !InProtectMode && !inventory;
			// Sampling applies only when Protect is off; with Protect on, every eligible request
			// is analyzed so none escape protection.
			asyncOrIAST = !InProtectMode && (InAssessMode || inventory);
		}

		/// <summary>
		/// Determines if this request should be analyzed.
		/// </summary>
		/// <param name="httpRequest">The HTTP request.</param>
		/// <returns>True if we should collect data on this request, false otherwise.</returns>
		public bool Decide(HttpRequestBase httpRequest)
		{
			const string analysisOff = "AnalysisOff";

			if (analysisDisabled)
			{
				LogMetricCoarse(analysisOff, httpRequest);
				return false;
			}

			// The framework, static file and accept header skips apply only to GET; other methods
			// always continue to sampling and exclusions.
			if (httpRequest.HttpMethod == "GET")
			{
				// Internal framework requests and static files are not subject to analysis
				if (IsFrameworkRequest(httpRequest))
				{
					LogMetricCoarse("FrameworkPath", httpRequest);
					return false;
				}

				if (IsStaticFile(httpRequest))
				{
					LogMetricCoarse("StaticFile", httpRequest);
					return false;
				}

				if (IsAcceptTypeNotSupported(httpRequest))
				{
					LogMetricCoarse("SafeAcceptHeader", httpRequest);
					return false;
				}
			}

			// Sampling runs before the path exclusion check, so a sampled-out request is logged as
			// NotSampled even when its path is excluded.
			if (asyncOrIAST)
			{
				// Sampling is best effort. These are non blocking modes so some attacks can be missed
				// with sampling enabled.
				var samplingResult = sampling.ShouldRequestBeAnalyzed(httpRequest.HttpMethod,
																httpRequest.Url?.AbsolutePath,
																httpRequest.Url?.Query,
																httpRequest.ContentLength);
				if (!samplingResult)
				{
					LogMetricCoarse("NotSampled", httpRequest);
					return false;
				}
			}

			if (ShouldPathBeExcluded(httpRequest.Url?.AbsolutePath))
			{
				LogMetricCoarse("PathExcluded", httpRequest);
				return false;
			}

			LogMetricCoarse("Analyzed", httpRequest);
			return true;
		}

		/// <summary>
		/// Log the use case.
		/// </summary>
		/// <param name="vector">the type of the use case</param>
		/// <param name="httpRequest">the http request being analyzed</param>
		private void LogMetricCoarse(string vector, HttpRequestBase httpRequest)
		{
			MetricsUtil.LogMetric("RequestAnalysis", vector, appName, "url", httpRequest.Url?.PathAndQuery);
		}

		/// <summary>
		/// Returns true if the path should be excluded from the response space.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private bool ShouldPathBeExcluded(string path)
		{
			// A missing or empty path is never excluded.
			if (string.IsNullOrEmpty(path))
			{
				return false;
			}

			// A path is excluded only when every enabled mode excludes it; with both modes on,
			// matching just one mode keeps the request analyzed.
			if (InAssessMode
				&& CheckExclusions(path, ExclusionMode.Assess)
				&& (InProtectMode == false || (InProtectMode && CheckExclusions(path, ExclusionMode.Protect))))
			{
				Logging.LogVerbose(() => $"ResponseData will not be collected for:{path} (matched exclusion)");
				return true;
			}

			if (InProtectMode
				&& CheckExclusions(path, ExclusionMode.Protect)
				&& (InAssessMode == false || (InAssessMode && CheckExclusions(path, ExclusionMode.Assess))))
			{
				Logging.LogVerbose(() => $"ResponseData will not be collected for:{path} (matched exclusion)");
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns true if the URL matches any Url or parameter/value pair exclusions.
		/// </summary>
		/// <returns></returns>
		private bool CheckExclusions(string url, ExclusionMode mode)
		{
			// A URL counts as excluded only when exclusions for that mode apply to all rules;
			// partial rule exclusions do not stop analysis.
			return exclusionManager != null
				   && exclusionManager.HasUrlExclusionsForAllRules(mode)
				   && exclusionManager.IsDisabledByUrl(mode, null, url);
		}

		/// <summary>
		/// Determines if this request is for internal framework reasons.
		/// </summary>
		/// <param name="httpRequest">The HTTP request.</param>
		/// <returns>True if this request is for framework related executables, false otherwise.</returns>
		private static bool IsFrameworkRequest(HttpRequestBase httpRequest)
		{
			// Comparisons are ordinal and case sensitive, so "/Bundles/" or "TRACE.AXD" are not
			// treated as framework requests.
			switch (httpRequest.FilePath)
			{
				// ASP.NET system file. Script methods are called via AJAX POST requests which cause false-positives on the Unvalidated Redirect rule.
				case var _ when httpRequest.FilePath.StartsWith("/bundles/", StringComparison.Ordinal):
				case var _ when httpRequest.FilePath.EndsWith("trace.axd", StringComparison.Ordinal):
				case var _ when httpRequest.FilePath.EndsWith("ScriptResource.axd", StringComparison.Ordinal):
				case var _ when httpRequest.FilePath.EndsWith("WebResource.axd", StringComparison.Ordinal):
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Determines if the request has any file extension matching the web page and static file defined collections.
		/// </summary>
		/// <param name="httpRequest">The request.</param>
		/// <returns>True if the request targets a static file. Otherwise, false.</returns>
		private static bool IsStaticFile(HttpRequestBase httpRequest)
		{
			var fileCount = httpRequest.Files.Count;
			// The loop returns on its first pass, so any uploaded file means the request is not
			// treated as static.
			for (var i = 0; i < fileCount; i++)
			{
				return false;
			}

			// Extra path info or a query string means the target may be dynamic, so the extension
			// alone is not trusted.
			if (!string.IsNullOrEmpty(httpRequest.PathInfo)
				|| !string.IsNullOrEmpty(httpRequest.Url?.Query))
			{
				return false;
			}

			var extension = PathUtil.GetFileExtension(httpRequest.FilePath);
			if (!string.IsNullOrEmpty(extension))
			{
				// Page extensions are checked first and win; extensions in neither list, or none
				// at all, count as not static.
				if (Array.IndexOf(includeExtensions, extension) >= 0)
				{
					return false;
				}
				if (Array.IndexOf(excludeExtensions, extension) >= 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Determines if accept headers of the specified HTTP request.
		/// </summary>
		/// <param name="httpRequest">The HTTP request.</param>
		/// <returns>
		///   <c>true</c> if the HTTP request's 'Accepts' header is not recognized as supported;
		///   otherwise, <c>false</c>.
		/// </returns>
		private static bool IsAcceptTypeNotSupported(HttpRequestBase httpRequest)
		{
			var acceptTypes = httpRequest.AcceptTypes;
			// Skipped only when every accept type is CSS, JavaScript or an image; a missing or
			// empty Accept header keeps the request analyzed. The "image/" prefix is matched case
			// sensitively.
			return acceptTypes != null
				   && acceptTypes.Length != 0
				   && Array.TrueForAll(acceptTypes, acceptType =>
											acceptType.Equals("text/css", StringComparison.OrdinalIgnoreCase)
											|| acceptType.Equals("text/javascript", StringComparison.OrdinalIgnoreCase)
											|| acceptType.StartsWith("image/", StringComparison.Ordinal));
		}
	}
}
