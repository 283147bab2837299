/*
 * Discovers ASP.NET Web Forms pages (.aspx) and handlers (.ashx) by walking the application
 * directory tree, and reports each one as a GET route in a single callback. Init fills
 * AppPhysicalPath from HttpRuntime when unset and lists the matching files. For each file it reads
 * the first <%@ ... %> directive with EnumerateLines, pulls out the class name with a regex and
 * builds a URL relative to the app root. Files that throw or give no class or URL are skipped; a
 * failed directory listing or no matching files ends Init without calling the callback. It scans
 * once and subscribes to nothing, so Dispose only sets a flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.RouteCoverage;

namespace LanlaTraNetFramework.RouteCoverage
{
    public class WebFormsRouteDiscoverer : IRouteDiscoverer, IDisposable
    {
        private string appPhysicalPath;

        /// <summary>
        /// Can be set before Init to scan another directory; GetPageUrl and the dynamic class name
        /// strip exactly its length from every found path, so it must be a prefix of each one.
        /// </summary>
        public string AppPhysicalPath
        {
            set
            {
                appPhysicalPath = value;
            }
            get
            {
                return appPhysicalPath;
            }
        }

        /// <summary>
        /// Captures the Inherits value of a Page directive, e.g. &lt;%@ Page Language="C#"
        /// Inherits="Shop.Cart" %&gt; gives Shop.Cart; the anchors require the directive to be the
        /// whole string, which EnumerateLines supplies.
        /// </summary>
        private readonly Regex aspxRegular = new Regex(@"^<%@\s+Page.*Inherits=""([\w\.^""]+)"".*%>$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches a Page directive carrying only a Language attribute, i.e. a page with no
        /// Inherits class.
        /// </summary>
        private readonly Regex fileTypeRegex = new Regex(@"^<%@\s+Page\s+Language=""(\S+)""\s+%>$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Captures the Class value of a WebHandler directive in the same way as aspxRegular.
        /// </summary>
        private Regex ashxRegular = new Regex(@"^<%@\s+WebHandler.*Class=""([\w\.^""]+)"".*%>$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public void Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            if (string.IsNullOrEmpty(AppPhysicalPath))
            {
                AppPhysicalPath = HttpRuntime.AppDomainAppPath;
            }
            Logging.LogDebug(() => "Coverage - entering WebFormsRouteDiscoverer.Init");
            List<string> files;
            try
            {
                // Every file is listed first, then kept only if its extension matches
                // case-insensitively.
                files = Directory.GetFiles(AppPhysicalPath, "*.*", SearchOption.AllDirectories)
                    .Where(s => s.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) ||
                                s.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            } catch (Exception e)
            {
                Logging.LogWarning(() => $"Coverage - {nameof(WebFormsRouteDiscoverer)}.{nameof(Init)}: error getting WebForms files. Exception: {e}");
                return;
            }
            Logging.LogDebug(() => $"Coverage - {nameof(WebFormsRouteDiscoverer)}.{nameof(Init)}: found {files.Count} files.");

            if (files.Count == 0)
            {
                return;
            }

            var routes = new List<RouteBasedCoverageDTM>();

            foreach (string fileName in files)
            {
                string route = null;
                string pageUrl = null;
                try
                {
                    // The class name found in the directive serves as the route's signature.
                    route = GetClassFromAspx(fileName);
                    pageUrl = GetPageUrl(fileName);
                }
                catch (Exception e)
                {
                    // Whatever was found before the failure is logged, so an error in GetPageUrl
                    // still shows the class name.
                    Logging.LogWarning(() => $"Coverage - Error mapping webforms route.  pageFile: {fileName}, route: {route}, pageUrl: {pageUrl}. Exception: {e}");
                    continue;
                }
                if (string.IsNullOrEmpty(route) || string.IsNullOrEmpty(pageUrl))
                {
                    continue;
                }
                routes.Add(new RouteBasedCoverageDTM(route, "ASP.NET Web Forms", "GET", pageUrl));
            }

            Logging.LogDebug(() => $"Coverage - {nameof(WebFormsRouteDiscoverer)}.{nameof(Init)} - route count: {routes.Count}");
            discoveredRoutesCallback(routes);
        }

        private string GetPageUrl(string filename)
        {
            // E.g. with AppPhysicalPath C:\site\ and file C:\site\admin\Users.aspx, this gives
            // admin/Users.aspx.
            return filename.Substring(AppPhysicalPath.Length).Replace('\\', '/').TrimStart('/');
        }

        private string GetClassFromAspx(string filename)
        {
            if (filename.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
            {
                return this.GetClassFromAspxInternal(filename);
            }

            if (filename.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
            {
                return this.GetClassFromAshxInternal(filename);
            }

            return null;
        }

        private string GetClassFromAspxInternal(string filename)
        {
            string originalLine = EnumerateLines(filename);
            if (string.IsNullOrEmpty(originalLine))
            {
                return null;
            }

            Match match = aspxRegular.Match(originalLine);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            //check dynamic class
            // <%@ Page Language="C#" %>
            if (fileTypeRegex.IsMatch(originalLine))
            {
                // Derives the dynamic class name from the relative path: admin\Users.aspx becomes
                // ASP.admin_users_aspx, where only the path part is lowercased.
                return "ASP." + filename.Substring(AppPhysicalPath.Length).TrimStart('\\')
                                .Replace("\\", "_")
                                .Replace(".", "_")
                                .ToLowerInvariant();
            }

            return null;
        }

        private string GetClassFromAshxInternal(string filename)
        {
            string originalLine = EnumerateLines(filename);
            if (string.IsNullOrEmpty(originalLine))
            {
                return null;
            }

            Match match = ashxRegular.Match(originalLine);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            return null;
        }

        /// <summary>
        /// Returns the first &lt;%@ ... %&gt; directive in the file joined into one string: text
        /// before &lt;%@ on its line and after %&gt; on the closing line is cut, blank lines are
        /// dropped, and the lines, untrimmed, are joined with single spaces; e.g. "&lt;%@ Page"
        /// followed by "Inherits="A.B" %&gt;" gives "&lt;%@ Page Inherits="A.B" %&gt;".
        /// </summary>
        private static string EnumerateLines(string filename)
        {
            bool pageBlockBeginDetected = false;
            bool pageBlockEndDetected = false;

            int matchIndex;
            StringBuilder sb = new StringBuilder();
            using (StreamReader sr = new StreamReader(filename))
            {
                while (sr.ReadLine() is { } s)
                {
                    // the beginning
                    if (!pageBlockBeginDetected)
                    {
                        if ((matchIndex = s.IndexOf("<%@", StringComparison.Ordinal)) >= 0)
                        {
                            pageBlockBeginDetected = true;

                            s = s.Substring(matchIndex);
                        }
                    }

                    // the end
                    if (pageBlockBeginDetected)
                    {
                        // This runs on the same line right after the start is found, so a one-line
                        // directive is cut at both ends.
                        if ((matchIndex = s.IndexOf("%>", StringComparison.Ordinal)) >= 0)
                        {
                            pageBlockEndDetected = true;

                            s = s.Substring(0, matchIndex + 2);
                        }
                    }

                    // Ignore lines before the block and blank lines
                    if (!pageBlockBeginDetected || s.IsNullOrWhiteSpace())
                    {
                        continue;
                    }

                    sb.Append(s);

                    // in the end of bigger block
                    if (pageBlockEndDetected)
                    {
                        // Only the first directive is returned; the rest of the file is never
                        // read.
                        return sb.ToString();
                    }

                    sb.Append(" ");
                }
            }

            // Reached when the file has no <%@ or its block never closes; callers treat null as no
            // class.
            return null;
        }

        #region IDisposable

        private bool disposed;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Nothing is held that needs releasing, so only the flag changes.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        #endregion IDisposable
    }
}
