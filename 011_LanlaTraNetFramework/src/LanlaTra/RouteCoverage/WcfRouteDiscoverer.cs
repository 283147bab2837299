/*
 * Finds WCF operations by reflection and reports them as route records through a callback. Init
 * scans every loaded assembly, and CurrentDomain_AssemblyLoad scans one later assembly. Both pass
 * through AnalyzeAssembly's RouteCoverageUtils check before GetRoutes runs. GetRoutes takes
 * ServiceContract types that are not marked as generated code, finds the concrete classes in the
 * same assembly that implement each one, and lists the contract's OperationContract methods. Every
 * implementing class is paired with every operation, and the route is "<ClassName>.svc". The
 * callback runs once per assembly that has at least one qualifying contract, even if no routes
 * result.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.RouteCoverage;

namespace LanlaTra.RouteCoverage
{
    public class WcfRouteDiscoverer : IRouteDiscoverer
    {
        public bool Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.Log(LoggingLevel.Debug, () => "Coverage - entering WcfRouteDiscoverer.Init");

            foreach (var currentAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                AnalyzeAssembly(currentAssembly, discoveredRoutesCallback);
            }

            return true;
        }

        private static void AnalyzeAssembly(Assembly assembly, Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.Log(LoggingLevel.Debug, () => "Coverage - WcfRouteDiscoverer.AnalyzeAssembly - assembly: " + assembly.FullName);

            // Only assemblies accepted for "System.ServiceModel" are scanned; others never reach
            // the callback.
            if (RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "System.ServiceModel"))
            {
                WcfRouteDiscoverer.GetRoutes(assembly, discoveredRoutesCallback);
            }
        }

        private static void GetRoutes(Assembly assembly, Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.Log(LoggingLevel.Debug, () => "Coverage - WcfRouteDiscoverer.GetRoutes - Analyzing " + assembly.FullName);

            // Types that fail to load are skipped; only the loadable ones are scanned.
            var allTypes = assembly.GetLoadableTypes();
            var serviceModelAttribute = typeof(ServiceContractAttribute);
            var operationContractAttribute = typeof(OperationContractAttribute);
            var generatedCodeAttribute = typeof(System.CodeDom.Compiler.GeneratedCodeAttribute);

            // A type is kept only if it carries ServiceContractAttribute and has no
            // GeneratedCodeAttribute, inherited attributes included in both checks.
            var serviceContractTypesList = allTypes
                .Select(t => new
                {
                    t = t,
                    serviceAttr = t.GetCustomAttributes(serviceModelAttribute, true)
                })
                .Where(e => e.serviceAttr != null && e.serviceAttr.Length > 0)
                .Select(e => new { e.t, generatedCodeAttr = e.t.GetCustomAttributes(generatedCodeAttribute, true) })
                .Where(e => e.generatedCodeAttr != null && e.generatedCodeAttr.Length == 0)
                .Select(e => e.t).ToList();

            if (serviceContractTypesList.Count == 0)
            {
                return;
            }

            var routeList = new List<RouteBasedCoverageDTM>();

            foreach (var operationType in serviceContractTypesList)
            {
                // Implementations are searched only among this assembly's loadable types.
                // IsAssignableFrom is true for the contract type itself, so a concrete class
                // carrying ServiceContract counts as its own implementation. Interfaces and
                // abstract classes are left out.
                var serviceTypesList = allTypes.Where(t => operationType.IsAssignableFrom(t) && t.IsClass && !t.IsAbstract).ToList();

                if (serviceTypesList.Count == 0)
                {
                    continue;
                }

                // Get all operations available on this contract via reflection
                var operationList = operationType
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Select(m => new { m = m, attributes = m.GetCustomAttributes(operationContractAttribute, true) })
                    .Where(e => e.attributes != null && e.attributes.Length > 0)
                    .Select(e => new { Method = e.m, Operation = (OperationContractAttribute)e.attributes[0] }).ToList();

                if (operationList.Count == 0)
                {
                    continue;
                }

                // With a contract IOrders that has 3 operations and implementations OrderService
                // and AdminOrderService, this yields 6 records: 3 routed to "OrderService.svc" and
                // 3 to "AdminOrderService.svc".
                foreach (var serviceType in serviceTypesList)
                {
                    foreach (var operation in operationList)
                    {
                        // The signature combines the implementing class's FullName with the
                        // contract method's name and parameters, so one operation appears once per
                        // implementing class.
                        var signature = WcfRouteDiscoverer.GetSignature(serviceType, operation.Method);

                        Logging.Log(LoggingLevel.Trace, "Found operation method " + signature + " with serviceType " + operationType.FullName + ". Operation Name: " + operation.Operation.Name + ". Operation Action: " + operation.Operation.Action + ". Operation ReplyAction: " + operation.Operation.ReplyAction);

                        // Creating unique route
                        var route = serviceType.Name + ".svc";
                        routeList.Add(
                            new RouteBasedCoverageDTM(
                                signature,
                                "WCF Service",
                                "POST",
                                route
                            )
                        );
                    }
                }
            }

            Logging.Log(LoggingLevel.Debug, () => $"Coverage - {nameof(WcfRouteDiscoverer)}.{nameof(GetRoutes)} - route count: {routeList?.Count}");

            // When contracts exist but none has an implementation or an operation, the callback
            // gets an empty list.
            discoveredRoutesCallback(routeList);
        }

        /// <summary>
        /// Uses the same format as the ASMX discoverer. For Shop.OrderService with Get(System.Int32
        /// id) the result is "Shop.OrderService.Get(System.Int32 id)", and a method with no
        /// parameters ends in "()".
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
        /// Scans an assembly loaded after Init using the same filter and route-building path.
        /// </summary>
        public void CurrentDomain_AssemblyLoad(AssemblyLoadEventArgs assemblyLoadEventArgs, Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            AnalyzeAssembly(assemblyLoadEventArgs.LoadedAssembly, discoveredRoutesCallback);
        }
    }
}
