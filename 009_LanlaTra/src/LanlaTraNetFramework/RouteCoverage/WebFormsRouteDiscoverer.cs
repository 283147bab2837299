using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.RouteCoverage;
using LanlaTraNetFramework.Abstractions;

namespace LanlaTraNetFramework.RouteCoverage
{
    /// <summary>
    /// The WebForms route discoverer.
    /// </summary>
    public class WebFormsRouteDiscoverer : IRouteDiscoverer, IDisposable
    {
        /// <summary>
        /// The HTTP runtime used to resolve the application path.
        /// </summary>
        private readonly IHttpRuntime httpRuntime;

        /// <summary>
        /// This regex will match files like this amongst others:
        ///
        /// &lt;%@ Page Language="C#" AutoEventWireup="true" CodeBehind="RouteCoverage.aspx.cs" Inherits="Wcf_vs2017.RouteCoverage" %&gt;
        /// </summary>
        private readonly Regex aspxRegex = new Regex("^<%@\\s+Page.*Inherits=\"([\\w\\.^\"]+)\".*%>$", RegexOptions.None | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// This regex will match head statements like the following amongst others.
        ///
        /// &lt;%@ Page Language="C#" %&gt;
        /// </summary>
        private readonly Regex aspxHeadRegex = new Regex("^<%@\\s+Page\\s+Language=\"(\\S+)\"\\s+%>$", RegexOptions.None | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// This regex will match files like this amongst others:
        ///
        /// &lt;%@ WebHandler Language="C#" Class="ImageHandler2" %&gt;
        /// </summary>
        private Regex ashxRegex = new Regex("^<%@\\s+WebHandler.*Class=\"([\\w\\.^\"]+)\".*%>$", RegexOptions.None | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Prevents multiple calls to Dispose.
        /// </summary>
        private bool disposed;

        public WebFormsRouteDiscoverer(IHttpRuntime httpRuntime)
        {
            this.httpRuntime = httpRuntime;
        }

        /// <summary>
        /// The physical path of the application root.
        /// </summary>
        public string AppPhysicalPath { get; set; }

        /// <summary>
        /// Initializes this route discoverer.
        /// </summary>
        /// <param name="discoveredRoutesCallback">
        /// A callback action that accepts the completed list of <see cref="RouteBasedCoverageDTM" />s
        /// </param>
        public void Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            // An explicitly set path wins; the runtime's path is only a fallback for null or
            // empty, and GetPageUrl and the generated ASP. route both strip this many leading
            // characters from each file path.
            if (string.IsNullOrEmpty(this.AppPhysicalPath))
            {
                this.AppPhysicalPath = this.httpRuntime.AppDomainAppPath;
            }

            Logging.LogDebug(() => $"Coverage - entering {nameof(WebFormsRouteDiscoverer)}.{nameof(Init)}");

            List<string> files = null;
            try
            {
                // All files are listed and filtered by suffix so the match is case-insensitive;
                // any IO or access failure anywhere in the tree abandons the whole scan and the
                // callback is never invoked.
                files = Directory.GetFiles(this.AppPhysicalPath, "*.*", SearchOption.AllDirectories)
                    .Where(fullname => fullname.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase)
                        || fullname.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase)).ToList();
            }
            catch (Exception e)
            {
                Logging.LogWarning(() => $"Coverage - {nameof(WebFormsRouteDiscoverer)}.{nameof(Init)}: error getting WebForms files. Exception: {e}");
                return;
            }

            Logging.LogDebug(() => $"Coverage - {nameof(WebFormsRouteDiscoverer)}.{nameof(Init)}: found {files.Count()} files.");

            // With no page or handler files the callback is not invoked at all, rather than being
            // given an empty list.
            if (files.Count == 0)
            {
                return;
            }

            List<RouteBasedCoverageDTM> routes = new List<RouteBasedCoverageDTM>();

            foreach (var pageFile in files)
            {
                string route = null;
                string pageUrl = null;

                // One unreadable or malformed file is logged and skipped so the rest of the site
                // is still reported.
                try
                {
                    route = this.GetRoute(pageFile);
                    pageUrl = this.GetPageUrl(pageFile);
                }
                catch (Exception e)
                {
                    Logging.LogWarning(() => $"Coverage - Error mapping webforms route.  pageFile: {pageFile}, route: {route}, pageUrl: {pageUrl}. Exception: {e}");
                    continue;
                }

                // Files whose header yields no route, or that sit at the root path itself, are
                // dropped silently.
                if (!string.IsNullOrEmpty(route) && !string.IsNullOrEmpty(pageUrl))
                {
                    // Every discovered route is reported as GET only, since the file header
                    // carries no verb information.
                    routes.Add(new RouteBasedCoverageDTM(route, "ASP.NET Web Forms", "GET", pageUrl));
                }
            }

            // The callback receives the list even when every file was skipped, so it can be empty
            // here.
            Logging.LogDebug(() => $"Coverage - {nameof(WebFormsRouteDiscoverer)}.{nameof(Init)} - route count: {routes.Count}");
            discoveredRoutesCallback(routes);
        }

        /// <summary>
        /// Create the URL path from the file import path.
        /// </summary>
        /// <param name="file">The file import string.</param>
        /// <returns>A URL Path to the file.</returns>
        private string GetPageUrl(string file) => file.Substring(this.AppPhysicalPath.Length).Replace('\\', '/').TrimStart('/');

        /// <summary>
        /// Get the route name for aShx or aSpx files.
        /// </summary>
        /// <param name="path">The path to the resource, typically an ashx or aspx file.</param>
        /// <returns>A route as specified by the resource, if available, otherwise null.</returns>
        private string GetRoute(string path)
        {
            if (path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
            {
                return this.GetRouteFromAspx(path);
            }

            if (path.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
            {
                return this.GetRouteFromAshx(path);
            }

            return null;
        }

        /// <summary>
        /// Returns the Inherits type name when present, otherwise a synthesized name, otherwise
        /// null.
        /// </summary>
        private string GetRouteFromAspx(string fullname)
        {
            var header = GetImportStatement(fullname);

            if (!string.IsNullOrEmpty(header))
            {
                var match = this.aspxRegex.Match(header);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }

                // A bare Language-only header gets a name built from the relative path, e.g.
                // "Admin\Default.aspx" becomes "ASP.admin_default_aspx".
                if (this.aspxHeadRegex.IsMatch(header))
                {
                    // This file is an aspx file with no Page.Inherits.
                    return "ASP." + fullname.Substring(this.AppPhysicalPath.Length).TrimStart('\\').Replace("\\", "_").Replace(".", "_")
                        .ToLowerInvariant();
                }
            }

            return null;
        }

        /// <summary>
        /// Converts an ashx file path into a matching route.
        /// </summary>
        /// <param name="path">Path to an ashx file.</param>
        /// <returns>The matching route, if found, otherwise null.</returns>
        private string GetRouteFromAshx(string path)
        {
            var header = GetImportStatement(path);
            if (!string.IsNullOrEmpty(header))
            {
                var match = this.ashxRegex.Match(header);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a complete import statement, i.e. a string matching &lt;%@ .*%&gt;,
        /// distributed within a text file.
        /// </summary>
        /// <param name="path">The file to search for an import statement in.</param>
        /// <returns>The complete import string, otherwise null.</returns>
        private static string GetImportStatement(string path)
        {
            // Collects the first "<%@ ... %>" directive even when it spans several lines, joining
            // the lines with single spaces.
            var returnVal = new StringBuilder();
            var inspecting = false;
            var finished = false;

            using (var reader = new StreamReader(path))
            {
                while (reader.ReadLine() is string line)
                {
                    int index;

                    if (!inspecting)
                    {
                        // Text before "<%@" on the opening line is discarded so the regexes can
                        // anchor on "^<%@".
                        if ((index = line.IndexOf("<%@", StringComparison.Ordinal)) >= 0)
                        {
                            inspecting = true;
                            line = line.Substring(index);
                        }
                    }

                    if (inspecting)
                    {
                        // The closing check also runs on the opening line, so a one-line directive
                        // finishes at once; text after "%>" is cut off to satisfy the "%>$"
                        // anchor.
                        if ((index = line.IndexOf("%>", StringComparison.Ordinal)) >= 0)
                        {
                            finished = true;
                            line = line.Substring(0, index + 2);
                        }
                    }

                    // Lines before the directive, and blank lines inside it, are skipped so they add
                    // no extra text or spaces.
                    if (!inspecting || line.IsNullOrWhiteSpace())
                    {
                        continue;
                    }

                    returnVal.Append(line);

                    if (finished)
                    {
                        return returnVal.ToString();
                    }

                    returnVal.Append(" ");
                }
            }

            // Reaching end of file without a closing "%>" yields null, even if an opening was
            // seen.
            return null;
        }

        /// <summary>
        /// Public implementation of Dispose pattern callable by consumers.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);

            // ReSharper disable once GCSuppressFinalizeForTypeWithoutDestructor
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only a flag is set; there are no resources to release, so repeated calls are
            // harmless.
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
        }
    }
}
