using DalteNo.Logs;
using LanlaTra.RouteCoverage;
using LanlaTra.Utilities;
using LanlaTraNetFramework.Abstractions;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Services;

#nullable enable

namespace LanlaTra.AspNet.RouteCoverage
{
    /// <summary>
    /// Represents a task to discover HTTP routes in Web Forms by analyzing the HTTP runtime, assemblies, and
    /// route signatures.
    /// </summary>
    ///
    /// <remarks>
    /// This class is necessary since routes are not discoverable up front. Routes are the set of methods associated to
    /// a URL, including Web Service methods.
    /// </remarks>
    public class WebFormsDiscoverRoutesTask : IDiscoverRoutesTask, IDisposable
    {
        /// <summary>
        /// Repository of discovered routes, where route information is stored after discovery.
        /// </summary>
        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;

        /// <summary>
        /// Responsible for creating route signatures used to uniquely identify routes across the application.
        /// </summary>
        private readonly IRouteSignatureBuilder _routeSignatureBuilder;

        /// <summary>
        /// The underlying HTTP runtime, used to fetch assemblies and additional information about the application.
        /// </summary>
        private readonly IHttpRuntime _httpRuntime;

        /// <summary>
        /// Used to parse all routes (pages) on disk for Web Forms applications.
        /// </summary>
        private readonly IWebFormsFilesRouteParser _webFormsFilesRouteParser;

        /// <summary>
        /// Represents if this object has been disposed of/released.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// ASMX web services Route Signature to SOAP Path.
        /// <example>
        /// TelrarioInventoryDemo.SampleWebService.HelloWorld
        /// </example>
        /// <example>
        /// /asmx/SampleWebService.asmx/HelloWorld
        /// </example>
        /// </summary>
        private ConcurrentDictionary<string, string> _asmxWebServiceList = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="WebFormsDiscoverRoutesTask"/> class.
        /// </summary>
        /// <param name="discoveredRouteRepository">
        /// Repository of discovered routes, where route information is stored after discovery.
        /// </param>
        /// <param name="routeSignatureBuilder">
        /// Responsible for creating route signatures used to uniquely identify routes across the application.
        /// </param>
        /// <param name="httpRuntime">
        /// The underlying HTTP runtime, used to fetch assemblies and additional information about the application.
        /// </param>
        /// <param name="webFormsFilesRouteParser">
        /// Used to parse all routes (pages) on disk for Web Forms applications.
        /// </param>
        public WebFormsDiscoverRoutesTask(
            IDiscoveredRouteRepository discoveredRouteRepository,
            IRouteSignatureBuilder routeSignatureBuilder,
            IHttpRuntime httpRuntime,
            IWebFormsFilesRouteParser webFormsFilesRouteParser)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _routeSignatureBuilder = routeSignatureBuilder;
            _httpRuntime = httpRuntime;
            _webFormsFilesRouteParser = webFormsFilesRouteParser;
        }

        /// <summary>
        /// Main initialization method, to be called to begin discovery of routes in a Web Forms application.
        /// </summary>
        ///
        /// <remarks>
        /// This class operates on delegation since route discovery can begin at any time.
        /// </remarks>
        public void Init()
        {
            var path = _httpRuntime.AppDomainAppPath;

            // A null app path becomes an empty string so the parser always receives a non-null
            // path.
            if (path == null)
            {
                path = "";
            }

            // Read all routes on disk
            var fileList = _webFormsFilesRouteParser.FindRoutesOnDisk(path);

            // Add all from this list that were actually Web Forms pages
            var pageList = fileList
                .Where(d => d.Framework == "ASP.NET Web Forms")
                .ToList();

            // The repository is only called with a non-empty page list.
            if (pageList.Count > 0)
            {
                _discoveredRouteRepository.AddRoutes(pageList);
            }

            // Get only ASMX web service info
            var asmxPageList = fileList
                .Where(d => d.Framework == "ASMX Web Service")
                .ToList();

            // The AssemblyLoad subscription only happens when ASMX files were found on disk.
            // Without it the Dispose unsubscribe does nothing.
            if (asmxPageList.Count > 0)
            {
                // This replaces the dictionary rather than merging into it, keyed by file
                // Signature and valued by Url. The constructor throws ArgumentException if two
                // ASMX files share a Signature. GetRoutes looks these keys up by type.FullName.
                _asmxWebServiceList = new ConcurrentDictionary<string, string>(asmxPageList
                    .Select(s => new KeyValuePair<string, string>(s.Signature, s.Url)));

                // Analyze all previously loaded assemblies that are ASMX web services
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();

                // Assemblies already loaded are scanned here, before subscribing. Later loads
                // reach AnalyzeAssembly through the event instead.
                for (int i = 0; i < assemblies.Length; i++)
                {
                    var assembly = assemblies[i];

                    AnalyzeAssembly(assembly);
                }

                // Hook up event to analyze ASMX web services as they load into the AppDomain
                AppDomain.CurrentDomain.AssemblyLoad += CurrentDomainAssemblyLoad;
            }
        }

        /// <summary>
        /// Analyzes the specified assembly for ASMX web services.
        /// </summary>
        /// <param name="assembly">The target assembly to analyze.</param>
        private void AnalyzeAssembly(Assembly assembly)
        {
            if (RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "System.Web.Services"))
            {
                GetRoutes(assembly);
            }
        }

        /// <summary>
        /// Callback AppDomain.AssemblyLoad event handler.
        /// </summary>
        /// <remarks>
        /// This gets hooked up to after initialization and takes care of perusing the AppDomain for ASMX web services.
        /// </remarks>
        /// <param name="sender">The event sender object.</param>
        /// <param name="args">The assembly load event arguments.</param>
        private void CurrentDomainAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            // This runs on whichever thread loads the assembly, so it may run alongside other
            // loads. It only reads _asmxWebServiceList after Init has replaced it.
            AnalyzeAssembly(args.LoadedAssembly);
        }

        /// <summary>
        /// Analyzes the specified assembly to discover and save routes for ASMX Web Services. (See: IWebFormsAsmxRouteFinder)
        /// </summary>
        /// <param name="assembly">The target assembly to analyze for routes.</param>
        private void GetRoutes(Assembly assembly)
        {
            Logging.LogVerbose(() => "Coverage - WebFormsDiscoverRoutesTask.GetRoutes - possible asmx assembly: " + assembly.FullName);

            var webServiceAttributeType = typeof(WebServiceAttribute);
            var webServiceType = typeof(WebService);
            var webMethodAttributeType = typeof(WebMethodAttribute);

            // A type counts as a service only if it carries WebServiceAttribute, inherited ones
            // included, and also derives from WebService. Either one alone is not enough.
            var assemblyTypes = assembly.GetLoadableTypes()
                .Select(t => new
                {
                    t = t,
                    attributes = t.GetCustomAttributes(webServiceAttributeType, true)
                })
                .Where(a =>
                    a.attributes is null == false &&
                    a.attributes.Length > 0 &&
                    a.t.IsSubclassOf(webServiceType))
                .Select(a => a.t)
                .ToList();

            // Assemblies with no service types return before the repository is touched. A service
            // type whose methods carry no WebMethodAttribute still leads to an AddRoutes call with
            // an empty list.
            if (assemblyTypes.Count == 0)
            {
                return;
            }

            var routeList = new List<DiscoveredRouteItem>();

            foreach (var type in assemblyTypes)
            {
                // Inherited public instance methods are included, and WebMethodAttribute is also
                // matched through inheritance.
                var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance);

                var methodsWithAttributes = methods
                    .Select(m => new
                    {
                        m = m,
                        attributes = m.GetCustomAttributes(webMethodAttributeType, true)
                    })
                    .Where(a =>
                        a.attributes is null == false &&
                        a.attributes.Length > 0);

                var methodsInfo = methodsWithAttributes
                    .Select(a => a.m)
                    .ToList();

                if (methodsInfo.Count == 0)
                {
                    continue;
                }

                foreach (var methodInfo in methodsInfo)
                {
                    string asmxRouteSignature = _routeSignatureBuilder.CreateSignature(type, methodInfo);
                    // soapPath stays empty when the type has no ASMX file entry or its Url is
                    // empty; the route is still recorded. Example: "/asmx/SampleWebService.asmx"
                    // plus method "HelloWorld" gives "/asmx/SampleWebService.asmx/HelloWorld".
                    string soapPath = "";

                    if (_asmxWebServiceList.ContainsKey(type.FullName))
                    {
                        // type.FullName (e.g. "TelrarioInventoryDemo.SampleWebService")
                        var asmxPath = _asmxWebServiceList[type.FullName];

                        if (string.IsNullOrEmpty(asmxPath) == false)
                        {
                            soapPath = asmxPath + "/" + methodInfo.Name;
                        }
                    }

                    // Every discovered web method is recorded with the verb POST.
                    routeList.Add(new DiscoveredRouteItem(asmxRouteSignature, "ASMX Web Service", "POST", soapPath));
                }
            }

            Logging.LogDebug(() => string.Format("Coverage - {0}.{1} - asmx route count: {2}", nameof(WebFormsDiscoverRoutesTask), nameof(GetRoutes), routeList.Count));

            _discoveredRouteRepository.AddRoutes(routeList);
        }

        /// <summary>
        /// Disposes of managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of managed resources.
        /// </summary>
        /// <param name="disposing">If true, is currently disposing.</param>
        private void Dispose(bool disposing)
        {
            // A second Dispose call does nothing.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Event unsubscribe: memory leak issues
                AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomainAssemblyLoad;
            }

            _disposed = true;
        }
    }
}
