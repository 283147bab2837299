/*
 * Finds ASMX web service operations by reflection and reports each one as a route record through a
 * callback. Init scans every assembly already in the app domain, and CurrentDomain_AssemblyLoad
 * scans a single assembly loaded later. Both go through AnalyzeAssembly, which asks
 * RouteCoverageUtils whether to inspect the assembly before calling GetRoutes. GetRoutes keeps
 * classes that carry WebServiceAttribute and derive from WebService. It then takes their public
 * instance methods marked WebMethod and builds one record per method, with route
 * "<TypeName>.asmx". The callback may run many times, at most once per scanned assembly.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Services;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.RouteCoverage;

namespace LanlaTra.RouteCoverage
{
    public class AsmxRouteDiscoverer : IRouteDiscoverer
    {
        /// <summary>
        /// Always returns true. Results reach the caller only through the callback, once for each
        /// assembly that contains at least one web service type.
        /// </summary>
        public bool Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.Log(LoggingLevel.Debug, () => "Coverage - entering AsmxRouteDiscoverer.Init");

            foreach (var currentAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                AnalyzeAssembly(currentAssembly, discoveredRoutesCallback);
            }

            return true;
        }

        private static void AnalyzeAssembly(
            Assembly assembly,
            Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.Log(LoggingLevel.Debug, () => "Coverage - AsmxRouteDiscoverer.AnalyzeAssembly - assembly: " + assembly.FullName);

            // Assemblies that RouteCoverageUtils rejects for "System.Web.Services" are skipped
            // without calling the callback.
            if (RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "System.Web.Services"))
            {
                AsmxRouteDiscoverer.GetRoutes(assembly, discoveredRoutesCallback);
            }
        }

        private static void GetRoutes(Assembly assembly, Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.Log(LoggingLevel.Debug, () => "Coverage - AsmxRouteDiscoverer.GetRoutes - assembly: " + assembly.FullName);

            // Types that fail to load are skipped; only the loadable ones are scanned.
            var allTypes = assembly.GetLoadableTypes();

            var webServiceAttributeType = typeof(WebServiceAttribute);
            var webServiceType = typeof(WebService);
            var webMethodAttributeType = typeof(WebMethodAttribute);

            // A type must pass both tests: it carries WebServiceAttribute, inherited attributes
            // included, and it derives from WebService. IsSubclassOf is false for WebService
            // itself, so the base class is never listed.
            var webServiceTypesList = allTypes.Select(t => new
                {
                    t = t,
                    attributes = t.GetCustomAttributes(webServiceAttributeType, true)
                })
                .Where(e => e.attributes != null && e.attributes.Length > 0 &&
                            (e.t.IsSubclassOf(webServiceType)))
                .Select(e => e.t).ToList();

            // Returning early means assemblies without service types never trigger the callback.
            if (webServiceTypesList.Count == 0)
            {
                return;
            }

            var routeList = new List<RouteBasedCoverageDTM>();

            foreach (var serviceType in webServiceTypesList)
            {
                // Get all public methods in the service via reflection
                var methodsList = serviceType
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Select(m => new { m = m, attributes = m.GetCustomAttributes(webMethodAttributeType, true) })
                    .Where(e => e.attributes != null && e.attributes.Length > 0)
                    .Select(e => e.m).ToList();

                if (methodsList.Count == 0)
                {
                    continue;
                }

                foreach (var operation in methodsList)
                {
                    var signature = AsmxRouteDiscoverer.GetSignature(serviceType, operation);

                    Logging.Log(LoggingLevel.Debug, () => "Coverage - Found operation method " + signature + " with serviceType " + serviceType.FullName + ". Operation Name: " + operation.Name + ".");

                    // Creating unique route
                    var route = serviceType.Name + ".asmx";
                    routeList.Add(
                        new RouteBasedCoverageDTM(
                            signature,
                            "ASMX Web Service",
                            "POST",
                            route
                        )
                    );
                }
            }

            Logging.Log(LoggingLevel.Debug, () => $"Coverage - {nameof(AsmxRouteDiscoverer)}.{nameof(GetRoutes)} - route count: {routeList?.Count}");

            // The list may be empty here when service types exist but none of them has a
            // WebMethod.
            discoveredRoutesCallback(routeList);
        }

        /// <summary>
        /// For Calc.MathService.Add(int a, int b) this gives "Calc.MathService.Add(System.Int32
        /// a,System.Int32 b)", and for a parameterless Ping it gives "Calc.MathService.Ping()". The
        /// prefix comes from serviceType, so inherited methods are reported under the service
        /// class.
        /// </summary>
        public static string GetSignature(Type serviceType, MethodInfo method)
        {
            var inputParameters = method.GetParameters();
            var json = inputParameters.Length > 0
                ? string.Join(",", inputParameters.Select(p => string.Format("{0} {1}", p.ParameterType, p.Name)).ToArray())
                : "";

            return string.Format("{0}.{1}({2})", serviceType.FullName, method.Name, json);
        }

        /// <summary>
        /// Handles an assembly loaded after Init by running the same filter and scan on that one
        /// assembly.
        /// </summary>
        public void CurrentDomain_AssemblyLoad(AssemblyLoadEventArgs assemblyLoadEventArgs, Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            AnalyzeAssembly(assemblyLoadEventArgs.LoadedAssembly, discoveredRoutesCallback);
        }
    }
}
