using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.RouteCoverage;

namespace LanlaTraNetFramework.RouteCoverage
{
    /// <summary>
    /// Discovers route coverage for WCF services
    /// </summary>
    public class WcfRouteDiscoverer : IRouteDiscoverer, IDisposable
    {
        private Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback;

        private bool _disposed;

        /// <summary>
        /// Dynamically loads all previously-execeuted assemblies and discovers their routes.  Sets up an event
        /// to retreive routes for any new assemblies that are executed.
        /// </summary>
        /// <param name="discoveredRoutesCallback">A function to be called with all the found routes per assembly</param>
        public void Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.LogDebug(() => "Coverage - entering WcfRouteDiscoverer.Init");

            // Must be set before any assembly is analysed, since GetRoutes calls it directly.
            this.discoveredRoutesCallback = discoveredRoutesCallback;

            Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in loadedAssemblies)
            {
                AnalyzeAssembly(assembly);
            }

            // The handler is attached after the scan of already-loaded assemblies, so an assembly
            // loaded between the two steps is not analysed.
            AppDomain.CurrentDomain.AssemblyLoad += new AssemblyLoadEventHandler(currentDomain_AssemblyLoad);
        }

        private void AnalyzeAssembly(Assembly newAssembly)
        {
            Logging.LogDebug(() => $"Coverage - WcfRouteDiscoverer.AnalyzeAssembly - assembly: {newAssembly.FullName}");

            if (RouteCoverageUtils.ShouldAssemblyBeInspected(newAssembly, "System.ServiceModel"))
            {
                GetRoutes(newAssembly);
            }
        }

        private void GetRoutes(Assembly assembly)
        {
            Logging.LogDebug(() => $"Coverage - WcfRouteDiscoverer.GetRoutes - Analyzing {assembly.FullName}");

            Type[] loadableTypes = assembly.GetLoadableTypes();

            var serviceContractAttributeType = typeof(ServiceContractAttribute);
            var generatedCodeAttributeType = typeof(GeneratedCodeAttribute);
            var operationContractAttributeType = typeof(OperationContractAttribute);

            IEnumerable<Tuple<Type, object[]>> typesWithCustomAttributes = loadableTypes
                .Select(type => new Tuple<Type, object[]>(type, type.GetCustomAttributes(serviceContractAttributeType, true)))
                .Where(model => model.Item2 != null && model.Item2.Length > 0);

            // Contracts carrying GeneratedCodeAttribute are dropped, so generated client-side
            // proxy interfaces are not reported as server routes.
            var typesWithoutGeneratedCodeAttribute = typesWithCustomAttributes
                .Select(model => new Tuple<Tuple<Type, object[]>, object[]>(model, model.Item1.GetCustomAttributes(generatedCodeAttributeType, true)))
                .Where(model => model.Item2 != null && model.Item2.Length == 0)
                .Select(model => model.Item1.Item1);
            var serviceTypesList = typesWithoutGeneratedCodeAttribute.ToList();
            if (serviceTypesList.Count == 0)
            {
                return;
            }

            var routes = new List<RouteBasedCoverageDTM>();
            foreach (Type serviceType in serviceTypesList)
            {
                // An implementation counts only if it is a concrete class, the contract itself when
                // it is one; contracts with no such class in this same assembly yield no routes, and
                // each implementing class gets its own copy of every operation.
                var services = loadableTypes.Where(type => serviceType.IsAssignableFrom(type) && type.IsClass && !type.IsAbstract).ToList();
                if (services.Count != 0)
                {
                    // Operations are read from the contract type, not the implementation, so only
                    // members declared on it with OperationContractAttribute become routes; an
                    // implementation's extra public methods are ignored.
                    MethodInfo[] methodInfos = serviceType.GetMethods(BindingFlags.Public | BindingFlags.Instance);
                    var methodInfosWithCustomAttributes = methodInfos
                        .Select(method => new Tuple<MethodInfo, object[]>(method, method.GetCustomAttributes(operationContractAttributeType, true)))
                        .Where(model => model.Item2 != null && model.Item2.Length > 0)
                        .Select(model => new Tuple<MethodInfo, OperationContractAttribute>(model.Item1, (OperationContractAttribute)model.Item2[0]))
                        .ToList();
                    if (methodInfosWithCustomAttributes.Count != 0)
                    {
                        foreach (Type service in services)
                        {
                            foreach (Tuple<MethodInfo, OperationContractAttribute> operationMethodModel in methodInfosWithCustomAttributes)
                            {
                                var signature = GetSignature(service, operationMethodModel.Item1);

                                Logging.LogVerbose(() => $"Found operation method {signature} with serviceType {serviceType.FullName}. Operation Name: {operationMethodModel.Item2.Name}. Operation Action: {operationMethodModel.Item2.Action}. Operation ReplyAction: {operationMethodModel.Item2.ReplyAction}");

                                // The file path is only the implementing class name plus ".svc",
                                // e.g. OrderService.svc, not the real location of any .svc file.
                                string filePath = service.Name + ".svc";
                                string httpMethod = GetHttpMethod(operationMethodModel.Item1);
                                routes.Add(new RouteBasedCoverageDTM(signature, "WCF Service", httpMethod, filePath));
                            }
                        }
                    }
                }
            }

            Logging.LogDebug(() => $"Coverage - {nameof(WcfRouteDiscoverer)}.{nameof(GetRoutes)} - route count: {routes.Count}");
            // The callback runs once per inspected assembly and is skipped entirely when the
            // assembly has no contracts, though it may still receive an empty list when contracts
            // exist but none have implementations or operations.
            discoveredRoutesCallback(routes);
        }

        /// <summary>
        /// Returns the signature for a serivce method.
        /// This takes DI wrappers into consideration to provide the actual signature.
        /// </summary>
        public static string GetSignature(Type serviceType, MethodInfo method)
        {
            var parametersList = method.GetParameters();
            // Parameters render as "type name" pairs joined by commas, e.g. (System.Int32
            // id,System.String name); an empty list gives "()".
            var parameters = parametersList.Length == 0 ? "" : string.Join(",", parametersList.Select(p => string.Format("{0} {1}", p.ParameterType, p.Name)).ToArray());
            serviceType = GetTypeWithoutUnityWrapper(serviceType);
            return $"{serviceType.FullName}.{method.Name}({parameters})";
        }

        /// <summary>
        /// DI will wrap a service type in a service type that implements the service interface.
        /// We need to strip out the wrapper to yield the real type name.
        /// </summary>
        public static Type GetTypeWithoutUnityWrapper(Type serviceType)
        {
            // Loops because a wrapper may wrap another wrapper; each pass peels one layer until
            // the name no longer carries the wrapper prefix.
            while (serviceType.FullName.StartsWith("DynamicModule.ns.Wrapped_"))
            {
                // UnityContainer will wrap a service in a reference field with field name "target".
                var field = serviceType.GetField("target", BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    serviceType = field.FieldType;
                }
                else
                {
                    // With no "target" field the wrapper is assumed to derive from the real type,
                    // so the base type is tried next.
                    serviceType = serviceType.BaseType;
                }
            }

            return serviceType;
        }

        private void currentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            AnalyzeAssembly(args.LoadedAssembly);
        }

        /// <summary>
        /// WebGet wins over WebInvoke; a WebInvoke with no Method set, or an operation with neither
        /// attribute, is reported as POST.
        /// </summary>
        private static string GetHttpMethod(MethodInfo method)
        {
            var hasWebGetAttribute = method.GetCustomAttributes(typeof(WebGetAttribute), true).Length > 0;
            if (hasWebGetAttribute)
            {
                return "GET";
            }

            var webInvokeAttributes = method.GetCustomAttributes(typeof(WebInvokeAttribute), true);
            if (webInvokeAttributes.Length > 0)
            {
                foreach (var webInvokeAttribute in webInvokeAttributes.Cast<WebInvokeAttribute>())
                {
                    if (!string.IsNullOrEmpty(webInvokeAttribute.Method))
                    {
                        return webInvokeAttribute.Method;
                    }
                }
                return "POST";
            }

            return "POST";
        }

        /// <summary>
        /// Disposes my resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the WcfRouteDiscoverer instance
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Guards against repeated Dispose calls unsubscribing more than once.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // A new delegate over the same instance method compares equal to the one added in
                // Init, so this removes that subscription.
                AppDomain.CurrentDomain.AssemblyLoad -= new AssemblyLoadEventHandler(currentDomain_AssemblyLoad);
            }

            _disposed = true;
        }
    }
}
