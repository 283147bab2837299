/*
 * Gathers WCF service operations as discovered routes once an ASP.NET-hosted service host has been
 * created. Execute takes the returned ServiceHostBase and the service name from the first
 * argument, and it stops early when the service type is already recorded in _analyzedServices.
 * Otherwise it queues a background pass that builds a signature for each operation and sends the
 * batch to the route repository under one normalized URL. A type is recorded only after its pass
 * has enumerated its operations, so hosts that arrive before then each queue their own pass.
 */
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.RouteCoverage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.WCF
{
    public class DiscoverWcfRoutesInAspnetServiceHost : IDataflowAction
    {
        public const string CallBackRuleName = "DiscoverWcfRoutesInAspnetServiceHost";

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DiscoverWcfRoutesInAspnetServiceHost));

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IRouteSignatureBuilder _routeSignatureBuilder;
        private readonly IThreadPoolWrap _threadPool;
        /// <summary>
        /// Holds the service types already analyzed. Only the keys are read, and the bool value is
        /// never used.
        /// </summary>
        private readonly ConcurrentDictionary<Type, bool> _analyzedServices = new ConcurrentDictionary<Type, bool>();

        public DiscoverWcfRoutesInAspnetServiceHost(
            IDiscoveredRouteRepository discoveredRouteRepository, IRouteSignatureBuilder routeSignatureBuilder,
            IThreadPoolWrap threadPool)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _routeSignatureBuilder = routeSignatureBuilder;
            _threadPool = threadPool;
        }

        public void Execute(ref DataflowContext context)
        {
            object result = context.ReturnObject;
            var serviceHost = result as ServiceHostBase;
            if (serviceHost == null)
            {
                return;
            }

            // The first argument must be a non-empty string holding the service name, or nothing
            // is recorded.
            string serviceName = context.ParamArray[0] as string;
            if (serviceName == null || string.IsNullOrEmpty(serviceName))
            {
                return;
            }

            Type serviceType = serviceHost.Description?.ServiceType;
            if (serviceType == null)
            {
                return;
            }

            if (_analyzedServices.ContainsKey(serviceType))
            {
                return;
            }

            // Discovery runs off the calling thread. Any exception is logged with masked values
            // and does not reach the code that created the host.
            _threadPool.QueueUserWorkItem(() =>
            {
                try
                {
                    // The host's extension collection is read on the worker thread, after Execute
                    // has returned.
                    GetRoutesFromServiceHost(serviceType, serviceHost.Extensions, serviceName);
                }
                catch (Exception e)
                {
                    Logger.Error(e, () =>
                        $"Coverage - Error getting WCF routes from service host. Service Type: {Log.Mask(serviceType)}. Service Name: {Log.Mask(serviceName)}");
                }
            });
        }

        private void GetRoutesFromServiceHost(Type serviceType, IExtensionCollection<ServiceHostBase> serviceExtensions, string serviceName)
        {
            string normalizedServiceName = NormalizeUrl(serviceName);
            // When the host has a VirtualPathExtension, its path becomes the route URL; otherwise
            // the service name is used. Both are normalized the same way.
            VirtualPathExtension virtualPath = serviceExtensions.Find<VirtualPathExtension>();
            string normalizedVirtualPath =
                (virtualPath != null) ? NormalizeUrl(virtualPath.VirtualPath) : normalizedServiceName;
            var routes = new List<DiscoveredRouteItem>();
            foreach (var method in WcfReflectionHelper.GetOperationsInService(serviceType))
            {
                try
                {
                    // Signatures are built from the type after GetTypeWithoutUnityWrapper has been
                    // applied, not from the raw service type. A failure here skips only this one
                    // operation.
                    string signature = _routeSignatureBuilder.CreateSignature(
                        WcfReflectionHelper.GetTypeWithoutUnityWrapper(serviceType), method
                    );
                    // Every operation of the service gets the same URL and the fixed label "WCF
                    // Service".
                    routes.Add(new DiscoveredRouteItem(signature, "WCF Service", "", normalizedVirtualPath));
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Coverage - Skipping discovered route due to unexpected error");
                }
            }

            // The type is marked even when it has no operations, so such services are not retried.
            // If enumerating the operations throws, this line is never reached, and a later host
            // for the same type tries again.
            _analyzedServices.GetOrAdd(serviceType, _ => true);
            if (routes.Count > 0)
            {
                _discoveredRouteRepository.AddRoutes(routes);
            }
        }

        /// <summary>
        /// Drops only a leading "~", so "~/Svc/A.svc" becomes "/Svc/A.svc". Null, empty and other
        /// strings such as "A.svc" come back unchanged.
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
