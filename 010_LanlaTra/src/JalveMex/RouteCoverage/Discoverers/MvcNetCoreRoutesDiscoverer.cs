using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Net.Http.Headers;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalveMex.RouteCoverage.Discoverers
{
    /// <summary>
    /// A dedicated route discoverer for MVC .NET Core which will populate the <see cref="IDiscoveredRouteRepository"/>.
    /// <para/>
    /// This algorithm uses MVC's own internal first-party route descriptions to capture route metadata.
    /// <para/>
    /// <strong>
    /// This block utilizes a number of hard dependencies specific to .NET Core / ASP.NET Core, and thus
    /// should not be used outside of the SensorsNetCore project, as .NET Framework lacks the same route description capabilities.
    /// </strong>
    /// </summary>
    /// <remarks>
    /// One potential limitation of this utilitarian approach is that we are only concerned with <b>HTTP</b>-based routes.
    /// Other implicit routes such as ones associated with Hangfire are not caught.
    /// Such routes, if any, are not catalogued and thus will not be discovered.
    /// </remarks>
    public partial class MvcNetCoreRoutesDiscoverer : IRoutesDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(MvcNetCoreRoutesDiscoverer));

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IMvcNetCoreRouteMapper _descriptionToRouteMapper;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly IRazorPageInfoProvider _razorPageInfoProvider;
        private readonly IMvcRouteTemplateNormalizer _mvcRouteTemplateNormalizer;
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;

        public int Order => 0;

        public MvcNetCoreRoutesDiscoverer(
            IDiscoveredRouteRepository discoveredRouteRepository
          , IMvcNetCoreRouteMapper descriptionToRouteMapper
          , IApplicationActivityTracker applicationActivityTracker
          , IRazorPageInfoProvider razorPageInfoProvider
          , IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer
          , IAzureFunctionsEnvironment azureFunctionsEnvironment
        )
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _descriptionToRouteMapper = descriptionToRouteMapper;
            _applicationActivityTracker = applicationActivityTracker;
            _razorPageInfoProvider = razorPageInfoProvider;
            _mvcRouteTemplateNormalizer = mvcRouteTemplateNormalizer;
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
        }

        public Task ProcessApplication(IApplicationBuildContext buildContext, CancellationToken cancellationToken)
        {
            try
            {
                // In Azure Functions hosts, discovery is skipped entirely and the activity time is
                // left unchanged.
                if (!ShouldProcessApplication())
                {
                    Logger.Debug($"Skipping processing application for MVC .NET Core routes.");
                    // While this is an asynchronous method, this specific algorithm lacks any asynchronous calls,
                    // hence why we are relying upon CompletedTask for efficiency's sake.
                    return Task.CompletedTask;
                }

                var apiDescriptionProvider = buildContext.GetApiExplorer();
                var actionProvider = buildContext.GetActionDescriptorCollectionProvider();

                // If either provider is unavailable, discovery ends quietly without logging.
                if (apiDescriptionProvider is null || actionProvider is null)
                {
                    return Task.CompletedTask;
                }

                // Instead of accessing the naturally exposed public property, we will instead use reflection to grab it.
                // This is due to a known issue with ASP.NET Core 3.0, where this data is not populated by default because these are
                // compiled and user-provided assemblies are not known or included in ActionConstraintProviders[...].Assemblies. See:
                // https://github.com/aspnet/AspNetCore/blob/2aa9c98f4270d8f5aacac2346aa02a36e1ae8093/src/Mvc/Mvc.Core/src/Infrastructure/DefaultActionDescriptorCollectionProvider.cs
                var actionProviderAccessor = new DefaultActionDescriptorCollectionProviderAccessor(actionProvider);

                // If the reflection accessor could not bind, or found no collection, no routes are
                // added at all. Partial results are never recorded.
                if (!actionProviderAccessor.IsFullyBound || actionProviderAccessor.Collection == null)
                {
                    return Task.CompletedTask;
                }

                Logger.Debug($"Discovering controller attribute routes.");
                // Both sets are read from the same accessor collection, so they reflect the same
                // snapshot of action descriptors.
                var attributedRoutedRoutes = GetAttributeRoutedControllerRoutes(actionProviderAccessor, apiDescriptionProvider);
                _discoveredRouteRepository.AddRoutes(attributedRoutedRoutes);

                Logger.Debug($"Discovering razor page routes.");
                var razorPageRoutes = GetRazorPageRoutes(actionProviderAccessor);
                _discoveredRouteRepository.AddRoutes(razorPageRoutes);

                // This is reached only when both route sets were handed to the repository without
                // an exception. A failed discovery leaves the previous time in place.
                _applicationActivityTracker.Assemblies.LastFoundAssemblyTime = DateTime.Now;
            }
            catch (Exception exception)
            {
                // Every exception is caught and logged here so that route discovery never faults
                // the returned task. The method always completes successfully.
                Logger.Error(exception, "Coverage - Error getting MVC routes");
            }

            // While this is an asynchronous method, this specific algorithm lacks any asynchronous calls,
            // hence why we are relying upon CompletedTask for efficiency's sake.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Provide a hook for skipping route discovery (such as when running in an Azure Functions environment)
        /// </summary>
        private bool ShouldProcessApplication()
        {
            return !_azureFunctionsEnvironment.IsAzureFunctions;
        }

        /// <summary>
        /// This is an iterator, so none of it runs until the caller enumerates the result.
        /// Exceptions thrown here surface at that point, not at the call.
        /// </summary>
        private IEnumerable<DiscoveredRouteItem> GetRazorPageRoutes(
            DefaultActionDescriptorCollectionProviderAccessor actionProvider
        )
        {
            // Materialized once because the inner filter below runs again for every page
            // descriptor. Enumerating the provider each time would repeat that work.
            var razorPages = _razorPageInfoProvider.GetRazorPageInfo().ToList();

            var pageDescriptors = actionProvider.Collection.Items
                .OfType<Microsoft.AspNetCore.Mvc.RazorPages.PageActionDescriptor>()
                .Where(i => !(i.AttributeRouteInfo is null) && !i.AttributeRouteInfo.SuppressPathMatching);

            foreach (var pageActionDescriptor in pageDescriptors)
            {
                var parsed = TemplateParser.Parse(pageActionDescriptor.AttributeRouteInfo.Template);
                // The normalized template is prefixed with '/' to form the reported path.
                var perspective = '/' + _mvcRouteTemplateNormalizer.Normalize(parsed);

                // A relative path can match several page infos, and each one yields its own route
                // with its own signature and verb. A descriptor with no matching info yields
                // nothing.
                var razorPagegMatchingRoutes = razorPages.Where(r => r.RelativePath == pageActionDescriptor.RelativePath);

                foreach (var razorPageInfo in razorPagegMatchingRoutes)
                {
                    yield return new DiscoveredRouteItem(
                        razorPageInfo.Signature,
                        "ASP.NET Core Razor Pages",
                        razorPageInfo.Verb,
                        perspective);
                }
            }
        }
    }
}
