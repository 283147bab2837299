/*
 * Looks for a crossdomain.xml file in the web server root and hands its text to the injected
 * analyzer. The root is derived from the application's physical and virtual paths. Null is
 * returned when the root cannot be derived, when the file is absent, empty or unreadable, or when
 * the analyzer finds nothing.
 */
namespace LanlaTra.AspNet.Assess.FileAnalysis.ServerFile
{
	using System;
	using System.IO;
	using DalteNo.Logs;
	using DalteNo.Wrappers;
	using LanlaTra.AspNet.Utilities;
	using LanlaTra.Model.Trace;
	using NLog;

	public class OverlyPermissiveCrossDomainPolicyRule : IServerFileRule
	{
		#region Members

		public string Id { get { return "overly-permissive-cross-domain-policy"; } }

		private readonly IFileWrap _file;
		private readonly IHostingEnvironmentWrap _hostingEnvironment;
		private readonly ICrossDomainPolicyAnalyzer _crossDomainPolicyAnalyzer;

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(OverlyPermissiveCrossDomainPolicyRule));

		#endregion

		public OverlyPermissiveCrossDomainPolicyRule(IFileWrap file, IHostingEnvironmentWrap hostingEnvironment, ICrossDomainPolicyAnalyzer crossDomainPolicyAnalyzer)
		{
			_file = file;
			_hostingEnvironment = hostingEnvironment;
			_crossDomainPolicyAnalyzer = crossDomainPolicyAnalyzer;
		}

		public FindingSensors Analyze()
		{
			if (TryGetServerRootPath(out string serverRootPath) && serverRootPath != null)
			{
				var crossDomainPath = Path.Combine(serverRootPath, "crossdomain.xml");

				Logger.Trace("Checking for cross domain policy file at: " + crossDomainPath);

				if (_file.Exists(crossDomainPath))
				{
					if (TryGetFileContents(crossDomainPath, out string crossDomainXml)
						&& crossDomainXml != null)
					{
						return _crossDomainPolicyAnalyzer.Analyze(crossDomainXml);
					}
				}
				else
				{
					Logger.Trace("Cross domain policy file NOT found at: " + crossDomainPath + ". Skipping analysis.");
				}
			}

			return null;
		}

		/// <summary>
		/// Cuts the virtual path's length off the end of the physical path: "C:\sites\root\app" (17
		/// characters) with "/app" (4) keeps the first 13, "C:\sites\root".
		/// </summary>
		private bool TryGetServerRootPath(out string serverRootPath)
		{
			serverRootPath = null;

			try
			{
				string appPath = _hostingEnvironment.ApplicationPhysicalPath;
				string virtualPath = _hostingEnvironment.ApplicationVirtualPath;

				// A null virtual path returns false. A null physical path, or one shorter than the
				// virtual path, throws; the exception is caught below and also returns false. In
				// both cases the out value stays null.
				if (virtualPath != null)
				{
					var appPathTrimLength = appPath.Length - virtualPath.Length;

					serverRootPath = appPath.Substring(0, appPathTrimLength);

					Logger.Trace("Server Root Path '" + serverRootPath + "' derived from app path:'" + appPath + "' and virtualPath '" + virtualPath + "'");
					return true;
				}
			}
			catch (Exception e)
			{
				Logger.Warn("Error determining server root path. Rule will not execute. Error: " + e.Message);
			}

			return false;
		}

		private bool TryGetFileContents(string filePath, out string fileContents)
		{
			try
			{
				fileContents = _file.ReadAllText(filePath);

				// An empty file is treated like a missing one, so the analyzer never receives
				// empty text.
				if (string.IsNullOrEmpty(fileContents))
				{
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				Logger.Warn("Error reading file contents from '" + filePath + "'. Rule will not execute. Error: " + e.Message);

				fileContents = null;
				return false;
			}
		}
	}
}
