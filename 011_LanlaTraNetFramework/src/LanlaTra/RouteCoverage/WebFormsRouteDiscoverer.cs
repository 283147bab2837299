using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using Telrario.Core;
using Telrario.Core.RouteCoverage;
using LanlaTra.RouteCoverage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq; 
using System.Text;
using System.Text.RegularExpressions;

namespace LanlaTra.RouteCoverage;

/// <summary>
/// A route discoverer for WebForms that finds routes from the page and handler files in the web content folder.
/// </summary>
public class WebFormsRouteDiscoverer : IRouteDiscoverer
{

	/// <summary>
	/// Gets or sets the physical path to the web content files of the web application (optional). If not set, the path is determined from the app domain on Init.
	/// </summary>
	public string AppPhysicalPath
	{
		get;set;
	}

	/// <summary>
	/// Attempt to discovery web forms endpoints from web form page files in the content directory.
	/// </summary>
	///<returns>false if discovery error, true otherwise</returns>
	public bool Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
	{
		// The AppDomain path is only used when no path was set beforehand.
		if (string.IsNullOrEmpty(AppPhysicalPath))
		{
			AppPhysicalPath = System.Web.HttpRuntime.AppDomainAppPath;
		}
		Logging.Log(LoggingLevel.Trace, () => $"Coverage - entering {nameof(WebFormsRouteDiscoverer)}.{nameof(Init)}");

		// Find all Web Forms "page" files (*.apsx, excluding codebehind .cs files) in the web content folder hierarchy		
		List<string> pageFiles;
		try
		{
			// Lists every file, then filters with a case-insensitive suffix check, so ".ASPX"
			// files are found too.
			pageFiles = Directory
				.GetFiles(AppPhysicalPath, "*.*", SearchOption.AllDirectories)
				.Where(s => s.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase)
					|| s.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
				.ToList();
		}
		catch (Exception ex)
		{
			Logging.Log(LoggingLevel.Warn, () => $"Coverage - {nameof(WebFormsRouteDiscoverer)}.{nameof(Init)}: error getting WebForms files. Exception: {ex}");
			return false;
		}
		Logging.Log(LoggingLevel.Trace, () => $"Coverage - {nameof(WebFormsRouteDiscoverer)}.{nameof(Init)}: found {pageFiles.Count} files.");
		if (pageFiles.Count == 0)
		{
			// An empty folder counts as success, and the callback is never invoked.
			return true;
		}

		// Read the route from each Web Forms page file
		List<RouteBasedCoverageDTM> routes = new();
		foreach (var pageFile in pageFiles)
		{
			// Set to null before the try so the warning can show how far mapping got before the
			// failure.
			string routeSig = null;
			string pageUrl = null;
			try
			{
				routeSig = ReadSignatureFromFile(pageFile);
				pageUrl = ConvertPhysPathToUrl(pageFile);
			}
			catch (Exception ex)
			{
				Logging.Log(LoggingLevel.Warn, () => $"Coverage - Error mapping webforms route.  pageFile: {pageFile}, route: {routeSig}, pageUrl: {pageUrl}. Exception: {ex}");
				// One bad file is logged and skipped, so the other routes are still reported.
				continue;
			}
			// Files with no recognised directive give a null signature and are left out.
			if (!string.IsNullOrEmpty(routeSig) && !string.IsNullOrEmpty(pageUrl))
			{
				routes.Add(new RouteBasedCoverageDTM(routeSig, "ASP.NET Web Forms", "GET", pageUrl));
			}
		}
		Logging.Log(LoggingLevel.Trace, () => $"Coverage - {nameof(WebFormsRouteDiscoverer)}.{nameof(Init)} - route count: {routes?.Count}");
		discoveredRoutesCallback(routes);
		return true;
	}

	private string ConvertPhysPathToUrl(string pageFile)
	{
		// Route path is the context-relative path of each file, without a leading "/" and using a "/" separator
		return pageFile.Substring(AppPhysicalPath.Length).Replace('\\','/').TrimStart('/');

	}

	private string ReadSignatureFromFile(string pageFile)
	{
		if (pageFile.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
		{
			// for .aspx file, look for inline or codebehind class names
			return FindPageInherits(pageFile);
		}
		else if (pageFile.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
		{
			// get codebehind class for .ashx handler
			return FindHandlerClass(pageFile);
		}
		// Not reached for the files Init passes, since it only keeps .aspx and .ashx.
		return null;
	}


	// Codebehind version (class referenced)
	//	< %@Page Language="C#" AutoEventWireup="true"  CodeBehind="reviews.aspx.cs" Inherits="WebApp.reviews" % >
	private Regex _pageCodebehindPattern  = new("^<%@\\s+Page.*Inherits=\"([\\w\\.^\"]+)\".*%>$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

	// inline version: https://github.com/microsoft/referencesource/blob/main/System.Web/UI/TemplateParser.cs	
	// <%@Page pageDirective Content Language="C#" %> code inline below
	private Regex _pageInlinePattern = new("^<%@\\s+Page\\s+Language=\"(\\S+)\"\\s+%>$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

	private string FindPageInherits(string pageFile)
	{
		string aspnetDirectiveText = GetAspnetDirective(pageFile);
		if (string.IsNullOrEmpty(aspnetDirectiveText))
		{
			return null;
		}

		Match match = _pageCodebehindPattern.Match(aspnetDirectiveText);
		if (match.Success)
		{
			return match.Groups[1].Value;
		}

		if(_pageInlinePattern.IsMatch(aspnetDirectiveText))
		{
			// There's no codebehind class for this file apparently; use a compiled class name convention
			// to create request signature so we can track the coverage info
			string pathNoExt = pageFile.Substring(AppPhysicalPath.Length).TrimStart('\\').Replace("\\", "_").Replace(".", "_").ToLowerInvariant();
			string className = $"ASP.{pathNoExt}";
			return className;
		}
		else
		{
			// Didn't find Page inherits\Code behind class or inline page code declarations
			return null;
		}

	}

	// https://github.com/microsoft/referencesource/blob/main/System.Web/UI/TemplateParser.cs
	//WebHandler
	private Regex _webHandlerDirectivePattern = new("^<%@\\s+WebHandler.*Class=\"([\\w\\.^\"]+)\".*%>$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

	private string FindHandlerClass(string pageFile)
	{
		string str = GetAspnetDirective(pageFile);
		if (string.IsNullOrEmpty(str))
		{
			return null;
		}

		Match match = _webHandlerDirectivePattern.Match(str);
		if (match.Success)
		{
			return match.Groups[1].Value;
		}
		return null;
	}

	private static string GetAspnetDirective(string pageFile)
	{
		// Find the contents of an .apsx direcive <%@ ... %>
		bool isDirective = false;
		bool isFullDirective = false;
		int startIndex;

		StringBuilder directiveBuilder = new StringBuilder();
		string line;

		using (var sr = new StreamReader(pageFile))
		{
			// Reads line by line and stops at the first closing "%>", so only the first directive
			// in the file is used and later directives are ignored.
			while ((line = sr.ReadLine()) != null)
			{
				if (!isDirective)
				{

					startIndex = line.IndexOf("<%@", StringComparison.Ordinal);
					if (startIndex >= 0)
					{
						isDirective = true;
						// Drops text before "<%@" so the regexes, which are anchored with "^", can
						// match when the directive does not start the line.
						line = line.Substring(startIndex);
					}
				}
				if (isDirective)
				{
					startIndex = line.IndexOf("%>", StringComparison.Ordinal);
					if (startIndex >= 0)
					{
						isFullDirective = true;
						// Keeps the "%>" and cuts anything after it, so the "$" anchor in the
						// regexes matches.
						line = line.Substring(0, startIndex + 2);
					}
				}
				// Blank lines inside a multi-line directive are skipped rather than adding extra
				// spaces.
				if (isDirective && !line.IsNullOrWhiteSpace())
				{
					directiveBuilder.Append(line);
					if (isFullDirective)
					{
						return directiveBuilder.ToString();
					}
					else
					{
						// Joins the lines of a multi-line directive with a space so attributes
						// split across lines stay apart for the "\s+" in the patterns.
						directiveBuilder.Append(" ");
					}
				}
			}
		}
		// Returns null when the file has no directive or no closing "%>"; callers then produce no
		// route.
		return null;
	}

	public void CurrentDomain_AssemblyLoad(AssemblyLoadEventArgs assemblyLoadEventArgs, Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
	{
		// no-op; we route discovery on gathering file info, since we look only at aspx source file
		//  Classes would be loaded, but searching already-loaded classes for that WebForms pattern
		// or running an initial class analysis to check/cache for the pattern is too much for limited elapsed time to get all classes loaded
	}
}
