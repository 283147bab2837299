/*
 * Finds ASMX web service operations in loaded assemblies and reports them as route coverage
 * entries. Init stores the callback, scans every assembly already in the AppDomain, then
 * subscribes to AssemblyLoad so assemblies loaded later are scanned as well; Dispose removes that
 * subscription. In each inspected assembly, classes that derive from WebService and carry
 * WebServiceAttribute are collected, and each of their public instance methods marked with
 * WebMethodAttribute becomes one POST entry. The callback runs once per assembly that has at least
 * one such service class, even if none of its methods qualify and the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Services;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.RouteCoverage;

namespace LanlaTraNetFramework.RouteCoverage
{
    public class AsmxRouteDiscoverer : IRouteDiscoverer, IDisposable
    {
        /// <summary>
        /// Set by Init and invoked by GetRoutes, so Init must run before any assembly is analyzed
        /// or GetRoutes will throw on a null callback.
        /// </summary>
        private Action<IEnumerable<RouteBasedCoverageDTM>> _discoveredRoutesCallback;

        private bool disposedValue;

        public void Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.LogDebug(() => "Coverage - entering AsmxRouteDiscoverer.Init");
            // Stored before the scan below because GetRoutes calls it for each qualifying
            // assembly.
            _discoveredRoutesCallback = discoveredRoutesCallback;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                AnalyzeAssembly(assembly);
            }

            AppDomain.CurrentDomain.AssemblyLoad += this.Assembly_Loaded;
        }

        public void AnalyzeAssembly(Assembly assembly)
        {
            Logging.LogDebug(() => $"Coverage - AsmxRouteDiscoverer.AnalyzeAssembly - assembly: {assembly.FullName}");

            // Only assemblies accepted by the shared helper, given the System.Web.Services
            // assembly name, are scanned.
            if (!RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "System.Web.Services")) return;
            this.GetRoutes(assembly);
        }

        private void GetRoutes(Assembly assembly)
        {
            Logging.LogDebug(() => $"Coverage - AsmxRouteDiscoverer.GetRoutes - assembly: {assembly.FullName}");

            IEnumerable<Type> allTypes = assembly.GetLoadableTypes();

            Type webServiceAttributeType = typeof(WebServiceAttribute);
            Type webServiceType = typeof(System.Web.Services.WebService);
            Type webMethodAttributeType = typeof(System.Web.Services.WebMethodAttribute);

            // IsSubclassOf excludes WebService itself and accepts indirect subclasses, and the
            // attribute may be inherited. A class OrdersService deriving from WebService with
            // [WebService] is kept; a class with [WebService] that does not derive from WebService
            // is dropped.
            var serviceTypes = allTypes
                .Select(t => new Tuple<Type, object[]>(t, t.GetCustomAttributes(webServiceAttributeType, true)))
                .Where(tuple =>
                    tuple.Item1.IsSubclassOf(webServiceType) &&
                    tuple.Item2 != null &&
                    tuple.Item2.Length > 0)
                .Select(tuple => tuple.Item1)
                .ToList();

            if (serviceTypes.Count == 0) return;

            var routeBasedCoverageDtmList = new List<RouteBasedCoverageDTM>();

            foreach (var serviceType in serviceTypes)
            {
                // Inherited public instance methods are included, and WebMethodAttribute may also
                // come from an overridden base method.
                var methods = serviceType
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Select(method => new Tuple<MethodInfo, object[]>(method, method.GetCustomAttributes(webMethodAttributeType, true)))
                    .Where(tuple => tuple.Item2 != null && tuple.Item2.Length > 0)
                    .Select(tuple => tuple.Item1)
                    .ToList();

                if (methods.Count == 0) continue;
                foreach (var method in methods)
                {
                    var webServiceMethodSignature = GetSignature(serviceType, method);
                    Logging.LogDebug(() =>
                        $"Coverage - Found operation method {webServiceMethodSignature} with serviceType {serviceType.FullName}. Operation Name: {method.Name}.");

                    // Uses the simple type name, so Shop.OrdersService gives "OrdersService.asmx",
                    // and services with the same name in different namespaces share a URL
                    // template.
                    var endpointUrl = $"{serviceType.Name}.asmx";

                    routeBasedCoverageDtmList.Add(
                        new RouteBasedCoverageDTM(
                            signature: webServiceMethodSignature,
                            framework: "ASMX Web Service",
                            method: "POST",
                            urlTemplate: endpointUrl));
                }
            }
            Logging.LogDebug(() => $"Coverage - {nameof(AsmxRouteDiscoverer)}.{nameof(GetRoutes)} - route count: {routeBasedCoverageDtmList.Count}");
            _discoveredRoutesCallback.Invoke(routeBasedCoverageDtmList);
        }

        /// <summary>
        /// Builds a signature from the service's full name, the method name and the comma-joined
        /// parameter type and name pairs, with no spaces after commas. GetOrder(int id, string
        /// region) on Shop.OrdersService gives "Shop.OrdersService.GetOrder(System.Int32
        /// id,System.String region)", and a method with no parameters gives
        /// "Shop.OrdersService.Ping()".
        /// </summary>
        public static string GetSignature(Type serviceType, MethodInfo method)
        {
            var parameters = method.GetParameters();
            var paramsString = parameters.Length > 0
                ? string.Join(",", parameters.Select((p) => $"{p.ParameterType} {p.Name}").ToArray())
                : "";
            return $"{serviceType.FullName}.{method.Name}({paramsString})";
        }

        private void Assembly_Loaded(object sender, AssemblyLoadEventArgs args)
        {
            var assembly = args.LoadedAssembly;
            AnalyzeAssembly(assembly);
        }
        #region IDisposable Support
        /// <summary>
        /// disposedValue makes repeated calls do nothing; the event is unhooked only on the
        /// explicit Dispose path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    AppDomain.CurrentDomain.AssemblyLoad -= this.Assembly_Loaded;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
