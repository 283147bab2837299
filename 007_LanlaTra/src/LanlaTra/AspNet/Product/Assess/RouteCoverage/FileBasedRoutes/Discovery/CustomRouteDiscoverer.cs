using System;
using System.Collections.Generic;
using System.Web.Routing;
using DalteNo.Logs;
using LanlaTra.AspNet.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    /// <summary>
    /// Discovers custom routes defined in the RouteTable.
    /// </summary>
    public class CustomRouteDiscoverer : ICustomRouteDiscoverer
    {
        /// <summary>
        /// Only PageRouteHandler routes whose target is an .aspx file become custom routes; every
        /// other route in the table is skipped.
        /// </summary>
        private readonly IRouteTableWrapper _routeTable;
        private readonly IAspNetDirectiveReader _directiveReader;
        private readonly DirectiveParsers.IAspxDirectiveParser _aspxDirectiveParser;
        private static readonly ILogger Logger = NLogManager.CreateLogger("CustomRouteDiscoverer");

        /// <summary>
        /// Initializes an instance of <see cref="CustomRouteDiscoverer"/>
        /// </summary>
        /// <param name="routeTable">A static instance of ASP.NET's RouteTable</param>
        /// <param name="directiveReader">A class used to read aspx directives (page, control, etc)</param>
        /// <param name="aspxDirectiveParser">An aspx directive parser used to determine the code behind class for a given file.</param>
        public CustomRouteDiscoverer(IRouteTableWrapper routeTable, IAspNetDirectiveReader directiveReader, DirectiveParsers.IAspxDirectiveParser aspxDirectiveParser)
        {
            _routeTable = routeTable;
            _directiveReader = directiveReader;
            _aspxDirectiveParser = aspxDirectiveParser;
        }

        /// <inheritdoc />
        public IEnumerable<DiscoveredRouteItem> Find(string appPath)
        {
            foreach (var entry in _routeTable.Routes)
            {
                var routeBase = entry as Route;
                if (routeBase == null)
                    continue;

                var pageRouteHandler = routeBase.RouteHandler as PageRouteHandler;
                if (pageRouteHandler == null)
                    continue;

                // only consider aspx custom routes
                if (!pageRouteHandler.VirtualPath.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                    continue;

                var customUrl = routeBase.Url;
                var fileBasedUrl = DetermineFileBasedUrl(pageRouteHandler.VirtualPath);
                // The signature is the code-behind class of the target page, which lets a custom
                // route be matched to the file-based route for the same page.
                var signature = ParseSignature(appPath, fileBasedUrl);

                // A target page whose class cannot be read yields no custom route, so its
                // file-based route stays in the result.
                if (null == signature)
                    continue;

                // Trace takes a lambda so the message is only built when trace logging is enabled.
                Logger.Trace(() => $"Custom route discovered sig:{signature}, url:{ customUrl}, fileUrl:{ fileBasedUrl}");

                // The custom URL is reported instead of the file path, since that is the URL the
                // route table actually serves.
                yield return new DiscoveredRouteItem(signature, "ASP.NET Web Forms", "GET", customUrl);
            }
        }

        /// <summary>
        /// Only a leading "~" is removed, so "~/pages/default.aspx" becomes "/pages/default.aspx";
        /// a path without "~" is returned as is.
        /// </summary>
        private string DetermineFileBasedUrl(string virtualPath)
        {
            // virtual paths always start with "~"
            // our file url should be in that form such that we can see how a 
            //   custom route maps to a http page
            // Examples:
            //    :::
            //    (1)
            //    ~/pages/default.aspx -> /pages/default.aspx (which could be the same as the Custom Route)
            //    (2)
            //    ~/pages/default.aspx -> /pages/default (in this case, the Custom Route is different and must be handled differently)
            //    :::

            // strip first character (the '~').

            if (virtualPath.StartsWith("~"))
            {
                return virtualPath.Substring(1);
            }

            return virtualPath;
        }

        /// <summary>
        /// The site path is joined to the virtual path, e.g. "c:\site\" and "/pages/a.aspx" give
        /// "c:/site/pages/a.aspx".
        /// </summary>
        private string ParseSignature(string appPath, string virtualPath)
        {
            // want to remove last path separator character
            if (appPath.EndsWith("\\"))
            {
                // Only one trailing backslash is dropped, so joining to a virtual path that starts
                // with "/" does not give a doubled separator.
                appPath = appPath.Substring(0, appPath.Length - 1);
            }

            appPath = appPath.Replace("\\", "/");

            // we know this is an 'aspx' file
            string filePath = appPath + virtualPath; //  e.g assign c:/app_path_to_site + /pages/aspx.aspx

            return GetClassFromAspxFile(appPath, filePath);
        }

        /// <summary>
        /// Any read or parse failure is logged and turned into null, so one broken page does not
        /// stop enumeration of the remaining routes.
        /// </summary>
        private string GetClassFromAspxFile(string appPath, string filePath)
        {
            try
            {
                var directive = this._directiveReader.ReadDirective(filePath, null);
                return _aspxDirectiveParser.FindClass(appPath, filePath, directive);
            }
            catch (Exception e)
            {
                Logger.Warn(e, () => "Error parsing class from file.");
                Logger.Warn("File path: " + filePath);
            }

            return null;
        }
    }
}
