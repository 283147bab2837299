/*
 * Collects ASP.NET Core routes from a running application and stores them in the discovered route
 * repository, once the build context supplies both an API explorer and a fully bound action
 * descriptor collection. ProcessApplication does nothing under Azure Functions. Otherwise it
 * gathers attribute-routed controller routes, then Razor Page routes, adds each batch to the
 * repository, and stamps the assembly tracker's last-found time. Razor Page routes come from
 * matching each page action descriptor's relative path against page info records, giving one route
 * per record that has a signature. All work is synchronous, and every path returns an already
 * completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.SCA;
using JalveMex.Framework;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Routing.Template;

namespace JalveMex.Product.Assess.RouteCoverage.Discoverers
{
    /// <summary>
    ///  This is responsible for discovering any mvc routes that are currently being using by ApiExplorer (not MVC 5).
    /// </summary>
    public partial class MvcNetCoreRoutesDiscoverer : IRoutesDiscoverer
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("MvcNetCoreRoutesDiscoverer");

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IMvcNetCoreRouteMapper _descriptionToRouteMapper;
        private readonly IAssemblyTracker _assemblyTracker;
        private readonly IRazorPageInfoProvider _razorPageInfoProvider;
        private readonly IMvcRouteTemplateNormalizer _mvcRouteTemplateNormalizer;
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;

        public int Order => 0;

        #region Constructors

        public MvcNetCoreRoutesDiscoverer(IDiscoveredRouteRepository discoveredRouteRepository,
                                          IMvcNetCoreRouteMapper descriptionToRouteMapper,
                                          IAssemblyTracker assemblyTracker,
                                          IRazorPageInfoProvider razorPageInfoProvider,
                                          IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer,
                                          IAzureFunctionsEnvironment azureFunctionsEnvironment)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _descriptionToRouteMapper = descriptionToRouteMapper;
            _assemblyTracker = assemblyTracker;
            _razorPageInfoProvider = razorPageInfoProvider;
            _mvcRouteTemplateNormalizer = mvcRouteTemplateNormalizer;
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
        }

        #endregion

        /// <inheritdoc />
        public Task ProcessApplication(IApplicationBuildContext buildContext, CancellationToken cancellationToken)
        {
            // Any exception is logged and swallowed. Routes added by an earlier AddRoutes call
            // stay in the repository, and the tracker timestamp is left unchanged.
            try
            {
                if (!ShouldProcessApplication())
                {
                    Logger.Debug("Skipping processing application for MVC .NET Core routes.");
                    return Task.CompletedTask;
                }

                var apiExplorer = buildContext.GetApiExplorer();
                var actionCollectionProvider = buildContext.GetActionDescriptorCollectionProvider();

                // Without either service there is nothing to read routes from, so the call ends
                // quietly with no log entry.
                if (apiExplorer == null || actionCollectionProvider == null)
                {
                    return Task.CompletedTask;
                }

                var actionProvider = new DefaultActionDescriptorCollectionProviderAccessor(actionCollectionProvider);
                // An accessor that is not fully bound or has no collection cannot supply
                // descriptors yet. Returning here also skips updating LastFoundAssemblyTime.
                if (!actionProvider.IsFullyBound || actionProvider.Collection == null)
                {
                    return Task.CompletedTask;
                }

                Logger.Debug("Discovering controller attribute routes.");
                var controllerRoutes = GetAttributeRoutedControllerRoutes(actionProvider, apiExplorer);
                _discoveredRouteRepository.AddRoutes(controllerRoutes);

                Logger.Debug("Discovering razor page routes.");
                // GetRazorPageRoutes is an iterator, so its body runs only as AddRoutes enumerates
                // it. That is still inside this try block.
                var razorPageRoutes = GetRazorPageRoutes(actionProvider);
                _discoveredRouteRepository.AddRoutes(razorPageRoutes);

                // This is reached only after both batches are added, and it records local time
                // from DateTime.Now.
                _assemblyTracker.LastFoundAssemblyTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Coverage - Error getting MVC routes");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        ///  In an AzureFunction context we want to treat an OnServiceProviderCreated hook as the app being "ready"
        ///  in all other contexts, we don't. Since we cannot get routes there.
        /// </summary>
        private bool ShouldProcessApplication()
        {
            return !_azureFunctionsEnvironment.IsAzureFunctions;
        }

        private IEnumerable<DiscoveredRouteItem> GetRazorPageRoutes(DefaultActionDescriptorCollectionProviderAccessor actionProvider)
        {
            // The provider result is materialized once, so each page descriptor filters an
            // in-memory list instead of calling the provider again.
            var razorPageInfos = _razorPageInfoProvider.GetRazorPageInfo().ToList();
            var pageActions = actionProvider.Collection.Items.OfType<PageActionDescriptor>().Where(i =>
            {
                var attributeRouteInfo = i.AttributeRouteInfo;
                // Descriptors with no attribute route, or with SuppressPathMatching set, are
                // filtered out and produce no route.
                return attributeRouteInfo != null && !attributeRouteInfo.SuppressPathMatching;
            });

            foreach (var pageActionDescriptor in pageActions)
            {
                var routeTemplate = pageActionDescriptor.AttributeRouteInfo?.Template;
                if (routeTemplate == null)
                {
                    continue;
                }

                // TemplateParser.Parse throws on a malformed template. That ends the enumeration
                // and lands in ProcessApplication's catch, dropping the remaining page routes.
                var parsedTemplate = TemplateParser.Parse(pageActionDescriptor.AttributeRouteInfo.Template);
                // If any description.Template (we don't think) could not have a leading "/" so HAVE to add them
                var normalizedTemplate = "/" + _mvcRouteTemplateNormalizer.Normalize(parsedTemplate);
                // Matching is exact, case-sensitive string equality on RelativePath. Two infos
                // sharing a path yield two routes with the same template, each carrying its own
                // signature and verb. A page with no matching info yields nothing.
                var infos = razorPageInfos.Where(r => r.RelativePath == pageActionDescriptor.RelativePath);

                foreach (var info in infos)
                {
                    // Infos without a signature are skipped, since each route item is built from
                    // one.
                    if (info.Signature == null)
                    {
                        continue;
                    }

                    // Every Razor Page route gets the same fixed framework label and the
                    // leading-slash template computed once for its descriptor.
                    yield return new DiscoveredRouteItem(info.Signature,
                        "ASP.NET Core Razor Pages",
                        info.Verb,
                        normalizedTemplate);
                }
            }
        }
    }
}
