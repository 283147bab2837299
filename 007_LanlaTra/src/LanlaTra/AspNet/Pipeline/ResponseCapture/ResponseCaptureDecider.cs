using System;
using System.Text.RegularExpressions;
using System.Web;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.Model;
using LanlaTra.Utilities;
using LanlaTraNetFramework.Abstractions;
using NLog;

namespace LanlaTra.AspNet.Pipeline.ResponseCapture
{
	/// <summary>
	/// Decides per request whether to analyze it, build a response definition and capture the body;
	/// settings are read once at construction.
	/// </summary>
	public class ResponseCaptureDecider : IResponseCaptureDecider
	{
		public ResponseCaptureDecider(IConfiguration config, IFileWrap fileWrap, IHttpRuntime httpRuntime, IFrameworkQuirksVersionHelper frameworkVersionHelper)
		{
			_fileWrap = fileWrap;
			bool protectEnabled = config.GetBoolValue(key: "protect.enable");
			_usingIntegratedPipelineMode = httpRuntime.UsingIntegratedPipeline;
			bool assessEnabled = config.GetBoolValue(key: "assess.enable");
			_shouldCaptureResponseBody = assessEnabled && config.GetBoolValue(key: "assess.enable_scan_response");
			// Scanning the body implies capturing headers too, so headers are captured when either
			// scan setting is on under assess.
			bool shouldCaptureResponseHeaders = (_shouldCaptureResponseBody && assessEnabled) || (assessEnabled && config.GetBoolValue(key: "assess.enable_scan_headers"));
			// A response definition is needed for protect or inventory even when assess capture is
			// off.
			_shouldCreateResponseDef = (protectEnabled || config.GetBoolValue(key: "inventory.enable")) || shouldCaptureResponseHeaders;
			var allowListEntry = config.GetStringValue(key: "agent.dotnet.web_module_allowlist");
			if (!string.IsNullOrWhiteSpace(allowListEntry))
			{
				try
				{
					// An invalid pattern is logged and leaves the allow list null, which turns
					// path filtering off rather than failing startup.
					_requestPathAllowList = new Regex(allowListEntry, RegexOptions.Compiled);
				}
				catch (Exception ex)
				{
					Logger.Error("Error parsing pattern from telrario.agent.dotnet.web_module_allowlist.  Please check that it's a valid regex pattern.  The web module allowlist will be ignored");
					Logger.Error($"Error: {ex}");
				}
			}

			// Quirks versions above 4.6.1 get long-path support; otherwise the classic
			// 260-character limit applies, and an unreadable version is treated as legacy.
			if (frameworkVersionHelper.TryGetQuirksVersion(out var version) && version > new Version(4, 6, 1))
			{
				_maxPathLength = MAX_PATH_LENGTH;
			}
			else
			{
				_maxPathLength = MAX_PATH_LENGTH_LEGACY;
			}
		}

		public ResponseCaptureDecision Decide(HttpContextBase httpContext, bool shouldAnalyzeRequest)
		{
			if (!(shouldAnalyzeRequest))
			{
				// Not analyzing at all differs from analyzing without capture: the first flag of
				// the decision tells them apart.
				return NoAnalysisDecision;
			}
			
			var httpRequest = httpContext?.Request;
			if (httpRequest == null)
			{
				return NoCaptureDecision;
			}

			if (!(DecideBasedOnPipelineModeAndPath(httpContext.Request)))
			{
				return NoCaptureDecision;
			}

			// ContentType is lowered without a null check; ASP.NET returns an empty string when
			// the header is absent.
			if (!(DecideBasedOnContentType(httpContext.Request.ContentType)))
			{
				return NoCaptureDecision;
			}

			if (!(DecideBasedOnFilePath(httpContext.Request)))
			{
				return NoCaptureDecision;
			}

			return new ResponseCaptureDecision(true, _shouldCreateResponseDef, _shouldCaptureResponseBody);
		}

		private static bool DecideBasedOnContentType(string contentType)
		{
			contentType = contentType.ToLower();
			// Only an exact match is treated as HTML; a value like "text/html; charset=utf-8"
			// falls through to the media checks and is still captured.
			if (contentType == "text/html")
				return true;

			//ignore media
			if (contentType.StartsWith("image/", StringComparison.Ordinal) || contentType.EndsWith("/javascript", StringComparison.Ordinal)
				|| contentType.StartsWith("audio/", StringComparison.Ordinal) || contentType.StartsWith("video/", StringComparison.Ordinal)
				|| contentType.StartsWith("font/", StringComparison.Ordinal) || contentType == "text/css" || contentType == "application/zip"
				|| contentType == "application/pdf")
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// With IIS CM we may encounter root redirect requests during init (prior to CPM approval).
		/// We want to prevent HttpResponse.Write -> SetContentLength/AddHeader (such as when we are
		/// executing in ProcessRequestStart for the error case when path length is exceeded)  from being called
		/// because IIS CM will break for a redirect request at this point on later .NET versions
		/// While we won't miss a lot by ignoring this (just the root redirect; other errors on, say,	index.aspx or login.aspx will
		/// log normally because the context is set up.  The CPM module was the only one bound to BeforeExecuteRequestHandler)  and 
		/// if we are using some other module to replace VSD, we wouldn't see these anyway. 
		/// One can still see framework logging (if DLLs have been updated)
		/// </summary>
		private bool DecideBasedOnPipelineModeAndPath(HttpRequestBase request)
		{
			// These path checks guard MapPath and the file lookup, and apply only in integrated
			// mode.
			if (!(_usingIntegratedPipelineMode))
			{
				return true;
			}

			var path = request.Path;
			if (path == "/")
			{
				Logger.Trace(() => $"{nameof(ResponseData)} will not be collected for:" + request.Unvalidated.RawUrl + " (root redirect under CPM)");
				return false;
			}

			// Checked before MapPath, which can throw on paths over the platform limit.
			if (path.Length > _maxPathLength)
			{
				Logger.Trace(() => $"{nameof(ResponseData)} will not be collected for:" + request.Unvalidated.RawUrl + " (path too long)");
				return false;
			}

			if (PathUtil.HasInvalidPathChars(path))
			{
				Logger.Trace(() => $"{nameof(ResponseData)} will not be collected for:" + request.Unvalidated.RawUrl + " (path has invalid chars)");
				return false;
			}

			// Any path that can't be mapped, or maps to null, is excluded instead of propagating
			// the exception.
			if (!(TryMapPath(path, request, out var realPath) && realPath != null))
			{
				Logger.Trace(() => $"{nameof(ResponseData)} will not be collected for:" + request.Unvalidated.RawUrl + " (path is not of legal form)");
				return false;
			}
			// Only requests whose path maps to an existing file are captured in integrated mode.
			if (!(_fileWrap.Exists(realPath)))
			{
				Logger.Trace(() => $"{nameof(ResponseData)} will not be collected for:" + request.Unvalidated.RawUrl + " (file DNE under CPM)");
				return false;
			}

			return true;
		}

		private static bool TryMapPath(string path, HttpRequestBase request, out string mappedPath)
		{
			try
			{
				mappedPath = request.MapPath(path);
				return true;
			}
			catch (HttpException)
			{
				mappedPath = null;
			}
			catch (ArgumentException)
			{
				mappedPath = null;
			}
			return false;
		}

		private bool DecideBasedOnFilePath(HttpRequestBase request)
		{
			// .axd resource handler requests are never captured.
			if (PathUtil.GetFileExtension(request.FilePath) == ".axd")
			{
				return false;
			}

			// With an allow list set, only file paths matching it are captured; the pattern is
			// unanchored, so a match anywhere in the path counts.
			if (_requestPathAllowList != null && !_requestPathAllowList.IsMatch(request.FilePath))
			{
				Logger.Trace(() => $"{nameof(ResponseData)} will not be collected for:" + request.RawUrl + " (matched allow list)");
				return false;
			}

			return true;
		}

		private const int MAX_PATH_LENGTH = 32767;

		private const int MAX_PATH_LENGTH_LEGACY = 260;

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ResponseCaptureDecider));

		private static readonly ResponseCaptureDecision NoAnalysisDecision = new ResponseCaptureDecision(false, false, false);

		private static readonly ResponseCaptureDecision NoCaptureDecision = new ResponseCaptureDecision(true, false, false);

		private readonly bool _usingIntegratedPipelineMode;

		private readonly IFileWrap _fileWrap;

		private readonly Regex _requestPathAllowList;

		private readonly bool _shouldCreateResponseDef;

		private readonly bool _shouldCaptureResponseBody;

		private readonly int _maxPathLength;
	}
}
