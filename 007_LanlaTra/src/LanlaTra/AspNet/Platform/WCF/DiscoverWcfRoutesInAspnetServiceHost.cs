/*
 * Turns a newly created WCF service host into route-coverage entries. Execute takes the host from
 * the context's return object and the service name from its first parameter. It skips service
 * types that were already analyzed and queues a scan on the thread-pool wrapper. The scan works
 * out the service URL, builds one signature per operation that WcfReflectionHelper finds, marks
 * the type as analyzed and passes the batch to the discovered-route repository. The
 * _analyzedServices map is the only state shared between calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using DalteNo.Logs;
using NLog;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.RouteCoverage;
using DalteNo.Configurations.Runtime;
using DalteNo.Wrappers;

namespace LanlaTra.AspNet.Platform.WCF
{
    /// <summary>
    ///  Discovers routes by using formating infos from the mounted ServiceHost.
    /// </summary>
    public class DiscoverWcfRoutesInAspnetServiceHost : IDataFlowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DiscoverWcfRoutesInAspnetServiceHost));
        public const string CallBackRuleName = "DiscoverWcfRoutesInAspnetServiceHost";
        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IRouteSignatureBuilder _routeSignatureBuilder;
        /// <summary>
        /// Holds the service types already scanned. Only the keys are read, and the value is always
        /// true. Execute checks this map, and a type is added only when its queued scan reaches the
        /// end of GetRoutesFromServiceHost.
        /// </summary>
        private readonly ConcurrentDictionary<Type, bool> _analyzedServices = new ConcurrentDictionary<Type, bool>();
        private readonly IThreadPoolWrap _threadPool;

        public DiscoverWcfRoutesInAspnetServiceHost(IDiscoveredRouteRepository discoveredRouteRepository, IRouteSignatureBuilder routeSignatureBuilder, IThreadPoolWrap threadPool)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _routeSignatureBuilder = routeSignatureBuilder;
            _threadPool = threadPool;
        }

        /// <summary>
        ///  Executes the specified route discovery steps.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            var returnValue = context.ReturnObject;
            var serviceHost = returnValue as ServiceHostBase;
            var serviceName = context.ParamArray[0] as string;
            // Nothing is scanned when the return object is not a ServiceHostBase or the name is
            // null or empty.
            if (serviceHost == null || string.IsNullOrEmpty(serviceName))
            {
                return;
            }

            ServiceDescription serviceDescription = serviceHost?.Description;
            var serviceType = serviceDescription?.ServiceType;
            // A type recorded by an earlier finished scan returns here without queuing any work.
            if (serviceType == null || _analyzedServices.ContainsKey(serviceType))
            {
                return;
            }

            // The scan runs on a pool thread, so any exception it throws is caught and logged
            // here, with the type and name masked, and never reaches the caller.
            _threadPool.QueueUserWorkItem(() =>
            {
                try
                {
                    GetRoutesFromServiceHost(serviceType, serviceHost.Extensions, serviceName);
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Coverage - Error getting WCF routes from service host." +
                                        $" Service Type: {Log.Mask(serviceType)}." +
                                        $" Service Name: {Log.Mask(serviceName)}");
                }
            });
        }

        private void GetRoutesFromServiceHost(Type serviceType, IExtensionCollection<ServiceHostBase> serviceExtensions, string serviceName)
        {
            // If the host has a VirtualPathExtension, its virtual path replaces the service name
            // as the route URL. Both values go through NormalizeUrl.
            var normalizedServiceUrl = NormalizeUrl(serviceName);
            VirtualPathExtension virtualPath = serviceExtensions.Find<VirtualPathExtension>();
            if (virtualPath != null)
            {
                normalizedServiceUrl = NormalizeUrl(virtualPath.VirtualPath);
            }

            var discoveredRouteItems = new List<DiscoveredRouteItem>();

            foreach (MethodInfo operationInService in WcfReflectionHelper.GetOperationsInService(serviceType))
            {
                try
                {
                    // Each operation has its own try block. If one signature fails to build, only
                    // that operation is skipped with a warning and the others are still collected.
                    var normalizedServiceType = WcfReflectionHelper.GetTypeWithoutUnityWrapper(serviceType);
                    var normalizedSignature = _routeSignatureBuilder
                        .CreateSignature(normalizedServiceType, operationInService);
                    // Each entry carries the signature, the fixed label "WCF Service", an empty
                    // string, and the normalized URL that every operation of the service shares.
                    discoveredRouteItems.Add(new DiscoveredRouteItem(
                                                normalizedSignature,
                                                "WCF Service",
                                                "",
                                                normalizedServiceUrl));
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Coverage - Skipping discovered route due to unexpected error");
                }
            }

            // This runs even when no routes were built, so a service with no operations, or only
            // failing ones, is not scanned again.
            _analyzedServices.GetOrAdd(serviceType, _ => true);

            // An empty batch is never sent to the repository.
            if (discoveredRouteItems.Count > 0)
            {
                _discoveredRouteRepository.AddRoutes(discoveredRouteItems);
            }
        }

        /// <summary>
        /// Removes only the leading tilde of an app-relative path, so "~/Svc/Orders.svc" becomes
        /// "/Svc/Orders.svc". Null, empty, and paths that do not start with "~/" are returned
        /// unchanged.
        /// </summary>
        private static string NormalizeUrl(string url)
        {
            if (!string.IsNullOrEmpty(url) && url.StartsWith("~/", StringComparison.Ordinal))
            {
                return url.Substring(1);
            }
            return url;
        }
    }
}
