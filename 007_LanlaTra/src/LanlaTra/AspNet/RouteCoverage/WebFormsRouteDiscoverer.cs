/*
 * Finds ASP.NET Web Forms pages (.aspx) and handlers (.ashx) under the application's physical path
 * and reports each one as a GET route to a callback. Init first scans the file tree. For each file
 * it reads the first <%@ ... %> directive and takes the page's Inherits type, the handler's Class,
 * or a type name built from the path for inline pages. Only when that finds nothing does it read
 * the .compiled marker XML files in the bin directory. Each set is passed through Distinct with a
 * comparer before the callback gets the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DalteNo.Logs;
using LanlaTra.RouteCoverage;
using LanlaTraNetFramework.Abstractions;
using NLog;

namespace LanlaTra.AspNet.RouteCoverage
{
	public class WebFormsRouteDiscoverer : IRouteDiscoverer, IDisposable
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("WebFormsRouteDiscoverer");

		/// <summary>
		/// Anchored at both ends, so the whole directive must match; `&lt;%@ Page Language="C#"
		/// Inherits="App.Default" %&gt;` captures App.Default.
		/// </summary>
		private readonly Regex _pageCodeBehindPattern = new Regex(@"^<%@\s+Page.*Inherits=""([\w\.^""]+)"".*%>$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Matches only a Page directive whose sole attribute is Language, the form used by pages
		/// with no codebehind.
		/// </summary>
		private readonly Regex _pageInlinePattern = new Regex(@"^<%@\s+Page\s+Language=""(\S+)""\s+%>$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// `&lt;%@ WebHandler Language="C#" Class="App.Upload" %&gt;` captures App.Upload.
		/// </summary>
		private readonly Regex _webHandlerDirectivePattern = new Regex(@"^<%@\s+WebHandler.*Class=""([\w\.^""]+)"".*%>$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private readonly IHttpRuntime _httpRuntime;

		public WebFormsRouteDiscoverer(IHttpRuntime httpRuntime)
		{
			_httpRuntime = httpRuntime;
		}

		public void Init(DiscoveredRouteCallback discoveredRoutesCallback)
		{
			// A null path becomes empty so the later Path.Combine and Substring calls always get a
			// string.
			var appPhysicalPath = _httpRuntime.AppDomainAppPath ?? "";
			Logger.Debug(() => "Coverage - Init path: " + appPhysicalPath);

			// First look for the page and handler files on the filesystem
			var discoveredRoutes = SelectNormallyCompiledPages(appPhysicalPath).Distinct(new WebFormsDiscoveredRouteDistinctComparer()).ToList();

			// If none were found that way, fall back to the precompiled page markers in the bin directory
			if (discoveredRoutes.Count < 1)
			{
				// Precompiled markers are read only when the filesystem scan produced no routes at
				// all.
				discoveredRoutes.AddRange(SelectPrecompiledPages(appPhysicalPath).Distinct(new WebFormsDiscoveredRouteDistinctComparer()));
			}

			Logger.Debug(() => $"Coverage - {nameof(Init)} - discovered route count: {discoveredRoutes.Count}");

			// The callback is called exactly once, even with an empty list.
			discoveredRoutesCallback(discoveredRoutes);
		}

		private IEnumerable<DiscoveredRouteCallbackItem> SelectPrecompiledPages(string appPhysicalPath)
		{
			var binDir = Path.Combine(appPhysicalPath, "bin");

			// precompiled sites keep a .compiled marker file per page in the bin directory
			if (!Directory.Exists(binDir)) yield break;
			// Only the top level of bin is searched, and the global.asax marker is excluded
			// because it describes no page.
			var compiledFiles = Directory.GetFiles(binDir, "*.compiled", SearchOption.TopDirectoryOnly)
				.Where(s => !s.EndsWith("global.asax.compiled", StringComparison.OrdinalIgnoreCase)).ToList();

			foreach (var file in compiledFiles)
			{
				XElement preCompilationResult;
				try
				{
					// A file that can't be read or isn't valid XML is logged and skipped, and the
					// rest are still processed.
					preCompilationResult = XElement.Parse(File.ReadAllText(file));
				}
				catch (Exception)
				{
					Logger.Warn(() => "Coverage - SelectPrecompiledPages: Error reading compiled page file at path: " + file);
					continue;
				}

				// The type attribute becomes the route signature. The path comes from virtualPath,
				// or else from the name attribute of a filedep element.
				var assemblyName = preCompilationResult.Attributes("type").SingleOrDefault()?.Value;
				var pageFile = preCompilationResult.Attributes("virtualPath").SingleOrDefault()?.Value
				               ?? preCompilationResult.Descendants("filedep").SelectMany(f => f.Attributes("name")).SingleOrDefault()?.Value;

				// Markers missing either value, or naming a file that is not .aspx or .ashx,
				// produce no route.
				if (string.IsNullOrEmpty(assemblyName) || string.IsNullOrEmpty(pageFile)) continue;
				if (!pageFile.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase)
				    && !pageFile.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				// The path is reported as written in the marker, not rebuilt like the filesystem
				// paths.
				yield return new DiscoveredRouteCallbackItem(assemblyName, @"ASP.NET Web Forms", @"GET", pageFile);
			}
		}

		private IEnumerable<DiscoveredRouteCallbackItem> SelectNormallyCompiledPages(string appPhysicalPath)
		{
			List<string> pageFiles;

			try
			{
				// Subdirectories are searched too. Any enumeration error leaves the list empty,
				// which in Init leads to the precompiled fallback.
				pageFiles = Directory.GetFiles(appPhysicalPath, "*.*", SearchOption.AllDirectories)
					.Where(s => s.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
					.ToList();

				Logger.Trace(()=>$"Coverage - {nameof(SelectNormallyCompiledPages)}: found {pageFiles.Count} Webforms files.");
			}
			catch (Exception ex)
			{
				Logger.Warn(()=>$"Coverage - {nameof(SelectNormallyCompiledPages)}: error getting WebForms files. Exception: {ex}");
				pageFiles = new List<string>();
			}

			foreach (var pageFile in pageFiles)
			{
				string routeSig = null;
				try
				{
					// A failure here skips only this file.
					routeSig = ReadSignatureFromFile(pageFile, appPhysicalPath);
				}
				catch (Exception ex)
				{
					Logger.Warn(()=>$"Coverage - {nameof(SelectNormallyCompiledPages)}: Error mapping webforms route.  pageFile: {pageFile}, route: {routeSig}. Exception: {ex}");
					continue;
				}

				if (string.IsNullOrEmpty(routeSig)) continue;

				// Turns the physical path into an app-relative URL: with root C:\site\,
				// C:\site\Admin\Users.aspx becomes Admin\Users.aspx, then Admin/Users.aspx, then
				// /Admin/Users.aspx.
				var relativePath = pageFile.Substring(appPhysicalPath.Length).Replace('\\', '/').TrimStart('/') ?? "";
				if (!string.IsNullOrEmpty(relativePath))
					relativePath = "/" + relativePath;

				yield return new DiscoveredRouteCallbackItem(routeSig, @"ASP.NET Web Forms", @"GET", relativePath);
			}
		}

		private string ReadSignatureFromFile(string pageFile, string appPhysicalPath)
		{
			// The extension decides which directive is expected; any other extension gives null,
			// which the caller skips.
			if (pageFile.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase)) return FindPageInherits(pageFile, appPhysicalPath);
			if (pageFile.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase)) return FindHandlerClass(pageFile);
			return null;
		}

		private string FindPageInherits(string pageFile, string appPhysicalPath)
		{
			var aspnetDirectivePage = GetAspnetDirective(pageFile);

			if (string.IsNullOrEmpty(aspnetDirectivePage)) return null;

			// look for codebehind 
			var match = _pageCodeBehindPattern.Match(aspnetDirectivePage);
			if (match.Success) return match.Groups[1].Value;

			// inline pages with no codebehind like:
			// <%@ Page Language="C#" %>
			// get their compiled type name from the application-relative path
			if (_pageInlinePattern.IsMatch(aspnetDirectivePage))
				return "ASP." + pageFile.Substring(appPhysicalPath.Length).TrimStart('\\').Replace(@"\", "_").Replace(".", "_").ToLowerInvariant();

			// Directives matching neither pattern give null, so no route is reported.
			return null;
		}

		private string FindHandlerClass(string pageFile)
		{
			var aspnetDirectivePage = GetAspnetDirective(pageFile);

			if (string.IsNullOrEmpty(aspnetDirectivePage)) return null;

			// look for the handler class
			var match = _webHandlerDirectivePattern.Match(aspnetDirectivePage);
			if (match.Success)
				return match.Groups[1].Value;

			return null;
		}

		/// <summary>
		/// Returns the first directive joined onto one line. For example, the lines `&lt;%@ Page
		/// Language="C#"` and `Inherits="App.Default" %&gt;` give `&lt;%@ Page Language="C#"
		/// Inherits="App.Default" %&gt;`. Returns null if no &lt;%@ appears, if no %&gt; follows
		/// before end of file, or if reading fails.
		/// </summary>
		private static string GetAspnetDirective(string pageFile)
		{
			bool foundFirstOpenTag = false, foundFirstCloseTag = false;
			var returnString = new StringBuilder();
			try
			{
				using (var sr = new StreamReader(pageFile))
				{
					int indexOfNextTag;
					for (var line = sr.ReadLine(); line != null; line = sr.ReadLine())
					{
						// look for the very first tag <%@ tag 
						if (!foundFirstOpenTag)
						{
							indexOfNextTag = line.IndexOf("<%@", StringComparison.Ordinal);
							if (indexOfNextTag >= 0)
							{
								// Text before the tag is dropped so the ^-anchored patterns can
								// match.
								line = line.Substring(indexOfNextTag);
								foundFirstOpenTag = true;
							}
						}

						// nothing before the <%@ tag belongs to the directive
						if (foundFirstOpenTag == false)
							continue;

						// now look for the end tag %> 
						// if we find it use it, and append again
						if (!foundFirstCloseTag)
						{
							indexOfNextTag = line.IndexOf("%>", StringComparison.Ordinal);
							if (indexOfNextTag >= 0)
							{
								// Markup after the closing %> is cut off so the $-anchored
								// patterns can match. One line can hold both the opening and
								// closing tags.
								line = line.Substring(0, indexOfNextTag + 2);
								foundFirstCloseTag = true;
							}
						}

						// we found our first bit that applies, append it
						if (string.IsNullOrWhiteSpace(line)) continue;
						// Blank lines inside a directive are skipped, so they add no extra spaces.
						returnString.Append(line);

						// need to add a space because the directive might be split over several lines
						if (!foundFirstCloseTag)
							returnString.Append(" ");
						else
							return returnString.ToString();
					}
				}
			}
			catch (Exception ex)
			{
				// Read errors are only logged at debug level and lead to the null return below.
				Logger.Debug(()=>$"Coverage - {nameof(GetAspnetDirective)}: Could not read directive from file {pageFile}, Error: {ex}");
			}
			return null;
		}

		#region Disposable Pattern

		/// <summary>
		/// Cleanup
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool _disposed;

		/// <summary>
		/// Dispose implementation
		/// </summary>
		/// <param name="disposing">Whether the call is from the Dispose method instead of the Finalizer</param>
		private void Dispose(bool disposing)
		{
			// No resources are held. The flag only makes repeated calls return early.
			if (_disposed) return;

			_disposed = true;
		}

		#endregion
	}
}
