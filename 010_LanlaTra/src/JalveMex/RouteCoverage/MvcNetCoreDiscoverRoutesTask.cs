/*
 * Discovers ASP.NET Core routes whenever an application build is reported and stores them in a
 * route repository. The constructor subscribes to the global build event. Builds that arrive
 * before Init are queued in a set and processed when Init runs, all under one lock. Each processed
 * build adds attribute-routed controller actions, then Razor Pages, to the repository and updates
 * the activity tracker's assembly timestamp. Dispose unsubscribes from the event and disposes the
 * endpoint and middleware mappers.
 */
using DalteNo.Logs;
using LanlaTra.ApplicationActivity;
using LanlaTra.RouteCoverage;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Routing.Template;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using JalveMex.Framework;

namespace JalveMex.RouteCoverage
{
    public class MvcNetCoreDiscoverRoutesTask : IDiscoverRoutesTask, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("MvcNetCoreDiscoverRoutesTask");

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        /// <summary>
        /// Builds a route item for each attribute-routed controller action, using the build's API
        /// explorer.
        /// </summary>
        private readonly MvcNetCoreRouteMapper _descriptionToRouteMapper;

        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly IRazorPageInfoProvider _razorPageInfoProvider;
        private readonly IMvcRouteTemplateNormalizer _mvcRouteTemplateNormalizer;
        private readonly IEndpointRouteMapper _endpointRouteMapper;
        private readonly IMiddlewareRouteMapper _middlewareRouteMapper;
        private readonly IGlobalApplicationBuildContext _globalApplicationBuildContext;

        public MvcNetCoreDiscoverRoutesTask(IDiscoveredRouteRepository discoveredRouteRepository,
            MvcNetCoreRouteMapper descriptionToRouteMapper,
            IGlobalApplicationBuildContext globalApplicationBuildContext,
            IApplicationActivityTracker applicationActivityTracker,
            IRazorPageInfoProvider razorPageInfoProvider,
            IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer,
            IEndpointRouteMapper endpointRouteMapper,
            IMiddlewareRouteMapper middlewareRouteMapper)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _descriptionToRouteMapper = descriptionToRouteMapper;
            _globalApplicationBuildContext = globalApplicationBuildContext;
            // Builds can be raised as soon as this subscription exists, which may be before Init,
            // so they go to the backlog until then.
            _globalApplicationBuildContext.ApplicationBuilt += ApplicationBuilt;
            _applicationActivityTracker = applicationActivityTracker;
            _razorPageInfoProvider = razorPageInfoProvider;
            _mvcRouteTemplateNormalizer = mvcRouteTemplateNormalizer;
            _endpointRouteMapper = endpointRouteMapper;
            _middlewareRouteMapper = middlewareRouteMapper;
        }

        /// <summary>
        /// Stays false until Init runs, and is read and written only while holding _processingLock.
        /// </summary>
        bool _canProcess;
        object _processingLock = new object();
        /// <summary>
        /// Holds build contexts reported before Init. Because it is a set, a context reported twice
        /// is queued only once.
        /// </summary>
        ISet<IApplicationBuildContext> _processingBacklog = new HashSet<IApplicationBuildContext>();

        /// <summary>
        /// We do not know when application built will get called relative to CoverageStartup setting up the middleware.
        /// If we call it too early then we might not be able to reliably resolve the OptionsMonitor, or other features.
        /// So init should delay processing of this task.
        /// </summary>
        public void Init()
        {
            lock (_processingLock)
            {
                Logger.Debug(() => string.Format("Initialized, processing backlog of {0} applications.", _processingBacklog.Count));
                // The flag is set before the backlog is drained so that the nested
                // OnApplicationBuilt calls process each context directly. Otherwise they would add
                // to the set being enumerated, which throws. Re-entering the lock from the same
                // thread works because C# locks are reentrant.
                _canProcess = true;

                // Run any API backlog processing
                foreach (IApplicationBuildContext context in _processingBacklog)
                {
                    OnApplicationBuilt(context);
                }

                // For example, two builds before Init log "backlog of 2", both are processed in
                // the loop, and then the set is emptied.
                _processingBacklog.Clear();

                // Both mappers are initialized only after the backlog has been drained, and still
                // inside the lock.
                _endpointRouteMapper.Init();
                _middlewareRouteMapper.Init();
            }
        }

        private void ApplicationBuilt(object sender, ApplicationBuiltEventArgs args)
        {
            OnApplicationBuilt(args.BuildContext);
        }

        private void OnApplicationBuilt(IApplicationBuildContext buildContext)
        {
            Logger.Debug(() => "A new application was built, will process for routes.");

            // The lock makes this check-and-queue atomic with Init. A concurrent build is
            // therefore either queued before the drain or processed after the flag is set, and
            // never lost.
            lock (_processingLock)
            {
                // Task hasn't been initialized yet, defer to init
                if (!_canProcess)
                {
                    Logger.Debug(() => "Not been initialized, deferring application route processing.");
                    _processingBacklog.Add(buildContext);
                    return;
                }

                // Discovery runs while the lock is held, so builds are processed one at a time.
                ProcessRouteDiscovery(buildContext);
            }
        }

        private void ProcessRouteDiscovery(IApplicationBuildContext buildContext)
        {
            IApiDescriptionGroupCollectionProvider apiExplorer = buildContext.GetApiExplorer();
            IActionDescriptorCollectionProvider actionProvider = buildContext.GetActionDescriptorCollectionProvider();

            // With no action descriptor provider there is nothing to enumerate, so no routes are
            // added and the timestamp is left unchanged.
            if (actionProvider == null)
            {
                return;
            }

            // Controller routes are added before Razor Page routes for each build.
            _discoveredRouteRepository.AddRoutes(GetAttributeRoutedControllerRoutes(actionProvider, apiExplorer));

            Logger.Debug("ProcessRouteDiscovery: Processing razor page routes");

            _discoveredRouteRepository.AddRoutes(GetRazorPageRoutes(actionProvider));

            // set timestamp to trigger harvest
            _applicationActivityTracker.Assemblies.LastFoundAssemblyTime = DateTime.Now;
        }


        private IEnumerable<DiscoveredRouteItem> GetAttributeRoutedControllerRoutes(IActionDescriptorCollectionProvider actionProvider,
            IApiDescriptionGroupCollectionProvider apiExplorer)
        {
            // Conventionally routed actions have a null AttributeRouteInfo and are skipped. The
            // query is lazy, so mapping happens only when the result is enumerated.
            return actionProvider
                .ActionDescriptors.Items.OfType<ControllerActionDescriptor>()
                .Where(i => i.AttributeRouteInfo != null)
                .Select(i => _descriptionToRouteMapper.MapActionDescriptorToAttributeRoute(i, apiExplorer));
        }

        /// <summary>
        /// This is an iterator, so nothing, including the GetRazorPageInfo call, runs until the
        /// result is enumerated.
        /// </summary>
        private IEnumerable<DiscoveredRouteItem> GetRazorPageRoutes(IActionDescriptorCollectionProvider actionProvider)
        {
            var razorPageInfo = _razorPageInfoProvider.GetRazorPageInfo().ToList();

            // Pages whose route has SuppressPathMatching set are excluded.
            var pageActionDescriptors = actionProvider.ActionDescriptors.Items
                                                      .OfType<PageActionDescriptor>()
                                                      .Where(i => i.AttributeRouteInfo != null && !i.AttributeRouteInfo.SuppressPathMatching);

            foreach (PageActionDescriptor pageActionDescriptor in pageActionDescriptors)
            {
                RouteTemplate template = TemplateParser.Parse(pageActionDescriptor.AttributeRouteInfo.Template);
                // The normalized template is prefixed with a slash so that every discovered path
                // is rooted.
                string discoveredPath = "/" + _mvcRouteTemplateNormalizer.Normalize(template);

                // AttributeRoutes are unique, so there should be exactly one razor page info for an attribute route
                foreach (RazorPageInfo info in razorPageInfo.Where(r => r.RelativePath == pageActionDescriptor.RelativePath))
                {
                    // One item is yielded per page info whose relative path matches, and each
                    // carries the same path. A page with no matching info yields nothing.
                    yield return new DiscoveredRouteItem(info.Signature, "ASP.NET Core Razor Pages", info.Verb, discoveredPath);
                }
            }
        }

        public void CurrentDomain_AssemblyLoad(AssemblyLoadEventArgs assemblyLoadEventArgs,
            Action<IEnumerable<DiscoveredRouteItem>> discoveredRoutesCallback)
        {
            // Only logs the loaded assembly's full name and adds no routes.
            Logger.Debug(() => "Coverage - CurrentDomain_AssemblyLoad - assembly: " + assemblyLoadEventArgs.LoadedAssembly.FullName);
        }

        #region Disposable Pattern

        /// <summary>
        /// The _disposed flag makes repeated calls no-ops. When disposing is false, nothing is
        /// released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Unsubscribing stops later builds from reaching this instance after its mappers
                // are disposed.
                _globalApplicationBuildContext.ApplicationBuilt -= ApplicationBuilt;
                _endpointRouteMapper.Dispose();
                _middlewareRouteMapper.Dispose();
            }

            _disposed = true;
        }

        private bool _disposed = false;

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion Disposable Pattern
    }
}
