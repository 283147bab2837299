/*
 * Finds the routes held by ASP.NET Core RouterMiddleware and records them in a discovered-route
 * repository. The constructor subscribes to the global build context's PostStartup event. Each
 * build context that arrives before Init is called is queued, and Init then drains the queue; once
 * initialized, contexts are processed straight away. Processing walks the router middleware of the
 * application builder, reads the RouteCollection passed to it, and turns every bound Route whose
 * target is a Routing RouteHandler into a DiscoveredRouteItem. One lock guards both the ready flag
 * and the backlog, and Dispose removes the event subscription.
 */
using DalteNo.Logs;
using LanlaTra.RouteCoverage;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Constraints;
using Microsoft.AspNetCore.Routing.Template;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using JalveMex.Framework;

namespace JalveMex.RouteCoverage
{
    public class MiddlewareRouteMapper : IMiddlewareRouteMapper, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("MiddlewareRouteMapper");

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IGlobalApplicationBuildContext _globalApplicationBuildContext;
        private readonly IRouterMiddlewareProvider _routerMiddlewareProvider;
        private readonly IRouteTargetAccessorFactory _routeTargetAccessorFactory;
        private readonly IRouteHandlerRequestDelegateAccessorFactory _routeHandlerRequestDelegateAccessorFactory;
        private readonly IMvcRouteTemplateNormalizer _mvcRouteTemplateNormalizer;

        /// <summary>
        /// Stays false until Init runs, and is read and written only while _processingLock is held.
        /// </summary>
        private bool _canProcess;
        /// <summary>
        /// Because this is a set, a build context raised twice before Init is processed only once.
        /// </summary>
        private readonly ISet<IApplicationBuildContext> _processingBacklog = new HashSet<IApplicationBuildContext>();
        private readonly object _processingLock = new object();

        public MiddlewareRouteMapper(IDiscoveredRouteRepository discoveredRouteRepository, IGlobalApplicationBuildContext globalApplicationBuildContext, IRouterMiddlewareProvider routerMiddlewareProvider, IRouteTargetAccessorFactory routeTargetAccessorFactory, IRouteHandlerRequestDelegateAccessorFactory routeHandlerRequestDelegateAccessorFactory, IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _globalApplicationBuildContext = globalApplicationBuildContext;
            // Subscribing here means events can fire before Init, which is why the backlog exists.
            _globalApplicationBuildContext.PostStartup += this.PostStartup;
            _routerMiddlewareProvider = routerMiddlewareProvider;
            _routeTargetAccessorFactory = routeTargetAccessorFactory;
            _routeHandlerRequestDelegateAccessorFactory = routeHandlerRequestDelegateAccessorFactory;
            _mvcRouteTemplateNormalizer = mvcRouteTemplateNormalizer;
        }

        public void Init()
        {
            // A PostStartup racing with Init either queues before the drain or waits for this lock
            // and then processes directly, so no context is lost.
            lock (_processingLock)
            {
                Logger.Debug(() => $"Initialized, processing backlog of {_processingBacklog.Count} applications.");
                // The flag must be set before the loop. The lock is re-entrant, so each
                // OnPostStartup call below processes immediately instead of re-queuing into the
                // set being enumerated.
                _canProcess = true;
                foreach (var applicationBuiltEventArgs in _processingBacklog)
                {
                    OnPostStartup(applicationBuiltEventArgs);
                }
                // With the flag now true, nothing is added here again, so a second Init finds an
                // empty backlog.
                _processingBacklog.Clear();
            }
        }

        public void PostStartup(object sender, PostStartupEventArgs args)
        {
            OnPostStartup(args.BuildContext);
        }

        private void OnPostStartup(IApplicationBuildContext buildContext)
        {
            Logger.Debug(() => "Post Startup callback, will process for routes.");

            lock (_processingLock)
            {
                //Don't evaluate until we've been initialized.
                if (!_canProcess)
                {
                    Logger.Debug(() => "Not been initialized, deferring post startup application route processing.");
                    _processingBacklog.Add(buildContext);
                    return;
                }

                // Because the list is built here, every route is evaluated while the lock is held,
                // and work for different contexts runs one at a time.
                _discoveredRouteRepository.AddRoutes(GetMiddlewareRoutes(buildContext));
            }
        }

        /// <summary>
        /// Reads routes without touching the repository. It returns an empty list when the builder
        /// has no router middleware.
        /// </summary>
        public IEnumerable<DiscoveredRouteItem> GetMiddlewareRoutes(IApplicationBuildContext buildContext)
        {
            //Looks at all discovered router middleware components in the application and evaluates the routes they hold.
            var ret = new List<DiscoveredRouteItem>();

            foreach (var routerMiddlewareAccessor in _routerMiddlewareProvider.GetRouterMiddleware(buildContext.ApplicationBuilder))
            {
                ret.AddRange(ProcessRouterMiddleware(routerMiddlewareAccessor));
            }

            return ret;
        }

        private IEnumerable<DiscoveredRouteItem> ProcessRouterMiddleware(IMiddlewareAccessor routerMiddlewareAccessor)
        {
            // The match is on namespace and name strings. A null accessor or type yields no
            // routes.
            if (routerMiddlewareAccessor?.Type != null
                && routerMiddlewareAccessor.Type.Namespace == "Microsoft.AspNetCore.Builder"
                && routerMiddlewareAccessor.Type.Name == "RouterMiddleware")
            {
                // Only the first constructor argument is examined. If it is not a RouteCollection,
                // nothing is yielded.
                object maybeRouteCollectionReference = routerMiddlewareAccessor.Args[0];
                if (maybeRouteCollectionReference is RouteCollection routeCollectionReference)
                {
                    for (var i = 0; i < routeCollectionReference.Count; i++)
                    {
                        // Collection entries that are other kinds of IRouter are skipped.
                        if (routeCollectionReference[i] is Microsoft.AspNetCore.Routing.Route candidate)
                        {
                            var routeTargetAccessor = _routeTargetAccessorFactory.Create(candidate);

                            // Skipped when the accessor could not reach the route's target
                            // handler.
                            if (!routeTargetAccessor.IsFullyBound)
                                continue;

                            var routeTarget = routeTargetAccessor.Target;

                            var type = routeTarget?.GetType();

                            if (type == null)
                                continue;

                            if (type.Namespace != "Microsoft.AspNetCore.Routing")
                                continue;

                            if (type.Name != "RouteHandler")
                                continue;

                            var template = candidate.RouteTemplate;
                            // A null template is treated as empty so it can still be parsed and
                            // published.
                            if (template == null)
                                template = string.Empty;

                            var parsedRoute = TemplateParser.Parse(template);
                            var publishableRouteTemplate = _mvcRouteTemplateNormalizer.Normalize(parsedRoute);
                            var publishableRoute = $"/{publishableRouteTemplate}";
                            var httpMethodRouteConstraints = candidate.Constraints.Values.OfType<HttpMethodRouteConstraint>();
                            // Takes the first allowed method of the first method constraint.
                            // Allowing POST and PUT gives "POST"; no constraint, or one with no
                            // methods, gives "GET".
                            var httpMethod = (httpMethodRouteConstraints.FirstOrDefault()?.AllowedMethods.FirstOrDefault()) ?? "GET";
                            // This stays "Unknown" unless the request-delegate accessor binds.
                            var location = "Unknown";
                            
                            var requestDelegateAccessor = _routeHandlerRequestDelegateAccessorFactory.Create(routeTarget);
                            if (requestDelegateAccessor.IsFullyBound)
                            {
                                location = RequestDelegateHelper.GetLocationInformation(requestDelegateAccessor.Target);
                            }

                            // Items are produced lazily, one per qualifying route; a route "/x"
                            // with no location reads "Middleware in Unknown: /x".
                            yield return new DiscoveredRouteItem($"Middleware in {location}: {publishableRoute}", "ASP.NET Core MVC", httpMethod, publishableRoute);
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            // After this, later PostStartup events no longer reach this instance.
            _globalApplicationBuildContext.PostStartup -= this.PostStartup;
        }
    }
}
