/*
 * Finds WCF service operations in loaded assemblies and reports them as route coverage entries
 * through a callback. Init stores the callback, scans every assembly already in the AppDomain,
 * then subscribes to AssemblyLoad so later assemblies go through the same AnalyzeAssembly path;
 * Dispose removes that subscription. For each assembly that passes the System.ServiceModel filter,
 * GetRoutes pairs each non-generated ServiceContract type with its concrete implementations in the
 * same assembly and emits one entry per OperationContract method per implementation. The callback
 * runs once for each assembly that has at least one such contract, even when the resulting list is
 * empty, and it can also run from inside the AssemblyLoad event.
 */
using System;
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
    public class WcfRouteDiscoverer : IRouteDiscoverer, IDisposable
    {
        /// <summary>
        /// Set by Init; GetRoutes calls it with each assembly's routes, so Init must run before any
        /// scan.
        /// </summary>
        private Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback;

        public void Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.LogDebug(() => "Coverage - entering WcfRouteDiscoverer.Init");
            this.discoveredRoutesCallback = discoveredRoutesCallback;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly currentAssembly = assemblies[i];
                AnalyzeAssembly(currentAssembly);
            }

            // hook up event for future assembly loads
            AppDomain.CurrentDomain.AssemblyLoad += OnNewAssemblyLoaded;
        }

        private void AnalyzeAssembly(Assembly assembly)
        {
            Logging.LogDebug(() => "Coverage - WcfRouteDiscoverer.AnalyzeAssembly - assembly: " + assembly.FullName);
            // Assemblies rejected by the shared filter for System.ServiceModel are skipped before
            // any type reflection.
            if (!RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "System.ServiceModel"))
            {
                return;
            }

            this.GetRoutes(assembly);
        }

        private void GetRoutes(Assembly assembly)
        {
            Logging.LogDebug(() => "Coverage - WcfRouteDiscoverer.GetRoutes - Analyzing " + assembly.FullName);
            // Get a list.  We need to do this here because if there is an issue reflecting types, we want to
            // lower our risk of not calculating coverage at all.
            var types = assembly.GetLoadableTypes();

            // Get the service contracts
            var attribute = typeof(ServiceContractAttribute);
            var contractAttribute = typeof(OperationContractAttribute);
            var generatedCodeAttribute = typeof(System.CodeDom.Compiler.GeneratedCodeAttribute);

            // Two passes: keep types carrying ServiceContractAttribute, inherited ones included,
            // then drop any of those also marked with GeneratedCodeAttribute.
            var definedServices = types
                .Select(t => new { t, attrs = t.GetCustomAttributes(attribute, true) })
                .Where(ta => ta.attrs?.Length > 0)
                .Select(ta => new { ta.t, attrs = ta.t.GetCustomAttributes(generatedCodeAttribute, true) })
                .Where(ta => ta.attrs != null && ta.attrs.Length == 0)
                .Select(ta => ta.t)
                .ToList();

            if (definedServices.Count == 0)
            {
                return;
            }

            List<RouteBasedCoverageDTM> routes = new List<RouteBasedCoverageDTM>();

            foreach (var serviceType in definedServices)
            {
                // get all types that inherit off of the service contract interface
                var subTypes = types
                    .Where(
                        t =>
                            serviceType.IsAssignableFrom(t) &&
                            t.IsClass && !t.IsAbstract)
                    .ToList();

                // If there are no subtypes, then there can't be any route handling methods!
                if (subTypes.Count == 0)
                {
                    continue;
                }

                // get all methods marked with OperationContractAttribute attribute
                var methods = serviceType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Select(m => new { m, attrs = m.GetCustomAttributes(contractAttribute, true) })
                    .Where(ma => ma.attrs != null && ma.attrs.Length > 0)
                    .Select(ma => new { method = ma.m, attribute = (OperationContractAttribute)ma.attrs[0] })
                    .ToList();

                // If there are no methods with operation contract attributes, there are no routes to find.
                if (methods.Count == 0)
                {
                    continue;
                }

                foreach (var subType in subTypes)
                {
                    foreach (var method in methods)
                    {
                        // The signature uses the implementing class's full name, so two classes
                        // implementing one contract produce two distinct routes.
                        var signature = GetSignature(subType, method.method);

                        Logging.LogVerbose(
                            () =>
                                "Found operation method " + signature + " with serviceType " + serviceType.FullName +
                                ". Operation Name: " + method.attribute.Name + ". Operation Action: " +
                                method.attribute.Action + ". Operation ReplyAction: " + method.attribute.ReplyAction);
                        // Built from the class's short name only, e.g. class Orders gives
                        // "Orders.svc", whatever its namespace.
                        string serviceFile = $"{subType.Name}.svc";

                        string httpVerb = GetMethod(method.method);
                        routes.Add(new RouteBasedCoverageDTM(signature, "WCF Service", httpVerb, serviceFile));
                    }
                }
            }

            Logging.LogDebug(() => $"Coverage - {nameof(WcfRouteDiscoverer)}.{nameof(GetRoutes)} - route count: {routes.Count}");
            discoveredRoutesCallback(routes);
        }

        /// <summary>
        /// Builds "Namespace.Type.Method(ParamType name,...)", e.g.
        /// MyApp.OrderService.Get(System.Int32 id); a method with no parameters ends in "()".
        /// </summary>
        public static string GetSignature(Type serviceType, MethodInfo method)
        {
            var parameters = method.GetParameters();
            var paramStr = parameters.Length > 0 ? string.Join(",", parameters.Select(p => string.Format("{0} {1}", p.ParameterType, p.Name)).ToArray()) : "";

            return $"{serviceType.FullName}.{method.Name}({paramStr})";
        }

        private void OnNewAssemblyLoaded(object sender, AssemblyLoadEventArgs args)
        {
            this.AnalyzeAssembly(args.LoadedAssembly);
        }

        /// <summary>
        /// WebGet gives GET; otherwise the first WebInvoke attribute's Method, or POST if that is
        /// empty; with neither attribute, POST.
        /// </summary>
        private static string GetMethod(MethodInfo method)
        {
            if (method.GetCustomAttributes(typeof(WebGetAttribute), true).Length > 0)
            {
                return "GET";
            }

            var webInvokeAttrs = method.GetCustomAttributes(typeof(WebInvokeAttribute), true);
            foreach (var attr in webInvokeAttrs)
            {
                var webInvokeAttr = (WebInvokeAttribute)attr;
                if (!string.IsNullOrEmpty(webInvokeAttr.Method))
                {
                    return webInvokeAttr.Method;
                }

                // Both branches return, so only the first WebInvoke attribute is ever examined.
                return "POST";
            }

            // default is POST if nothing else
            return "POST";
        }

        #region IDisposable

        private bool disposed;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag makes repeated calls harmless; with disposing false only the flag is set and
        /// the handler stays attached.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // dispose-only, i.e. non-finalizable logic
                AppDomain.CurrentDomain.AssemblyLoad -= OnNewAssemblyLoaded;
            }

            disposed = true;
        }
        #endregion IDisposable
    }
}
