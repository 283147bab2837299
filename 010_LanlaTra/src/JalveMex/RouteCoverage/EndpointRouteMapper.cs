using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Extensions.Options;
using NLog;

namespace JalveMex.RouteCoverage
{
    /// <summary>
    /// Discovers endpoint-routed actions, health checks and delegate endpoints from RouteOptions
    /// and reports each as a DiscoveredRouteItem with a verb and location.
    /// </summary>
    public class EndpointRouteMapper : IEndpointRouteMapper
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("EndpointRouteMapper");

        private readonly IRouteOptionsEndpointDataSourceAccessorFactory _routeOptionsEndpointDataSourceAccessorFactory;
        private readonly IMvcNetCoreRouteMapper _descriptionToRouteMapper;
        private readonly IMvcRouteTemplateNormalizer _mvcRouteTemplateNormalizer;
        private readonly IMvcTemplateMatcherWrapperFactory _mvcTemplateMatcherWrapperFactory;


        public EndpointRouteMapper(
            IRouteOptionsEndpointDataSourceAccessorFactory routeOptionsEndpointDataSourceAccessorFactory,
            IMvcNetCoreRouteMapper descriptionToRouteMapper,
            IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer,
            IMvcTemplateMatcherWrapperFactory mvcTemplateMatcherWrapperFactory)
        {
            _routeOptionsEndpointDataSourceAccessorFactory = routeOptionsEndpointDataSourceAccessorFactory;
            _descriptionToRouteMapper = descriptionToRouteMapper;
            _mvcRouteTemplateNormalizer = mvcRouteTemplateNormalizer;
            _mvcTemplateMatcherWrapperFactory = mvcTemplateMatcherWrapperFactory;
        }

        /// <summary>
        /// GetEndpointRoutes grabs the current routes for a given webApplication's routing options as long as the options accessor is given.
        /// Relevant sources for information: 
        ///     https://stackoverflow.com/questions/39111299/getting-the-routing-table-for-an-aspnet-core-application
        ///     https://github.com/aspnet/Routing/blob/master/src/Microsoft.AspNetCore.Routing/EndpointRoutingApplicationBuilderExtensions.cs
        ///     https://github.com/aspnet/Routing/blob/master/src/Microsoft.AspNetCore.Routing/EndpointRouteBuilderExtensions.cs
        ///     https://github.com/aspnet/AspNetCore/blob/master/src/Http/Routing/src/DataSourceDependentCache.cs
        /// </summary>
        /// <param name="routeOptions">IEnumerable of IOptions RouteOptions. Every collection with bound endpoint data sources will be used.</param>
        /// <param name="cancellationToken">CancellationToken</param>
        /// <returns>Task of List<DiscoveredRouteItem></returns>
        public async Task<List<DiscoveredRouteItem>> GetEndpointRoutes(
            IEnumerable<IOptions<RouteOptions>> routeOptions,
            CancellationToken cancellationToken)
        {
            var routes = new List<DiscoveredRouteItem>();

            Logger.Debug("GetEndpointRoutes will process for Endpoint Routes.");

            if (routeOptions == null)
                return routes;

            // Each RouteOptions instance is handled on its own; routes found in several option
            // sets are appended again, since the result list is never deduplicated.
            foreach (var routeOption in routeOptions.Select(ro => ro.Value))
            {
                var accessor = this._routeOptionsEndpointDataSourceAccessorFactory.Create(routeOption);
                
                // The accessor reads internal routing state, so an options object whose members
                // could not all be bound is skipped rather than half-read.
                if (!accessor.IsFullyBound || accessor.EndpointDataSources == null) continue;
                    
                // The set is per RouteOptions, so a data source listed twice in one options object
                // is processed once, but one shared across options objects is processed for each.
                var endpointDataSources = new HashSet<EndpointDataSource>();

                foreach (var endpointDataSource in accessor.EndpointDataSources)
                {
                    if (endpointDataSources.Contains(endpointDataSource))
                    {
                        continue;
                    }
                    
                    endpointDataSources.Add(endpointDataSource);
                    var endpointDataSourceType = endpointDataSource.GetType();
                    
                    // Types are matched by namespace and name strings because these data source
                    // classes are not public, so a type moved or renamed by the framework falls
                    // through to the skip log.
                    if (endpointDataSourceType?.Namespace == "Microsoft.AspNetCore.Mvc.Routing" &&
                        endpointDataSourceType.Name == "ControllerActionEndpointDataSource")
                    {
                        ProcessControllerActionEndpointDataSource(routes, endpointDataSource);
                        continue;
                    }
                    
                    
                    if (endpointDataSourceType?.Namespace == "Microsoft.AspNetCore.Routing" &&
                        endpointDataSourceType.Name == "ModelEndpointDataSource")
                    {
                        try
                        {
                            ProcessModelEndpointDataSource(routes, endpointDataSource);
                        }
                        // This can occur when endpoint builders are still in progress of being added
                        catch (ArgumentException e)
                        {
                            Logger.Debug(
                                $"ArgumentException within ProcessModelEndpointDataSource. Waiting a few seconds and retrying again. Error: {e}");

                            // Waits five seconds, then retries once; a cancelled token ends the
                            // whole scan with an exception instead of returning partial routes.
                            await Task.Delay(5000, cancellationToken);

                            try
                            {
                                ProcessModelEndpointDataSource(routes, endpointDataSource);
                            }
                            // May still error. In which case, leave it be.
                            catch (ArgumentException) { }
                        }
                        continue;
                    }
                    
                    // GetType never returns null here, so FullName is safe even though the checks
                    // above use the null-conditional operator.
                    Logger.Debug($"Skipping EndpointDataSource - Type: '{endpointDataSourceType.FullName}'");
                }
            }

            return routes;
        }
        
        /// <summary>
        /// Process an Model Endpoint Data Source to extract the routes
        /// </summary>
        /// <param name="routes">Routes list to add to</param>
        /// <param name="endpointDataSource">endpointDataSource to process</param>
        private void ProcessModelEndpointDataSource(List<DiscoveredRouteItem> routes, EndpointDataSource endpointDataSource)
        {
            var endpointDataSourceAccessor = new ModelEndpointDataSourceAccessor(endpointDataSource);

            if (!endpointDataSourceAccessor.IsFullyBound ||
                endpointDataSourceAccessor.EndpointConventionBuilders == null)
            {
                return;
            }
            
            foreach (var endpointConventionBuilder in endpointDataSourceAccessor.EndpointConventionBuilders)
            {
                try
                {
                    // Per-builder try/catch means one malformed endpoint is logged and skipped
                    // without losing the rest of the data source.
                    if(endpointConventionBuilder == null || !endpointConventionBuilder.IsFullyBound) continue;
                    
                    // We don't deal with non-RouteEndpointBuilders
                    if (!(endpointConventionBuilder.EndpointBuilder is RouteEndpointBuilder routeEndpointBuilder))
                    {
                        continue;
                    }

                    var routeUrl = GetRouteUrl(routeEndpointBuilder.RoutePattern.RawText);
                    // Health check middleware is recognised by the type of the delegate's closure
                    // target, which exists only when the delegate is bound to an instance.
                    var requestDelegateTargetType = routeEndpointBuilder.RequestDelegate?.Target?.GetType();

                    if (requestDelegateTargetType != null)
                    {
                        // Health Check
                        if (requestDelegateTargetType.Namespace == "Microsoft.AspNetCore.Diagnostics.HealthChecks" &&
                            requestDelegateTargetType.Name == "HealthCheckMiddleware")
                        {
                            // Health checks are always reported as GET, whatever metadata the
                            // endpoint carries.
                            routes.Add(new DiscoveredRouteItem($"Health Check: {routeUrl}", "ASP.NET Core MVC", "GET",
                                routeUrl));
                            continue;
                        }
                    }

                    var locationInformation = RequestDelegateHelper.GetLocationInformation(routeEndpointBuilder);

                    // Endpoints whose handler location cannot be resolved are omitted entirely
                    // rather than reported with an unknown location.
                    if (string.IsNullOrEmpty(locationInformation) || locationInformation == "Unknown")
                    {
                        continue;
                    }

                    var routeVerb = GetRouteVerb(GetMetadataItems(routeEndpointBuilder, endpointConventionBuilder));

                    routes.Add(new DiscoveredRouteItem($"Endpoint in {locationInformation}: {routeUrl}",
                        "ASP.NET Core MVC", routeVerb, routeUrl));
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Coverage - Skipping discovered endpoint due to unexpected error");
                }
            }
        }

        /// <summary>
        /// Gets the normalized route text to be displayed. Route text will always have a preceding slash
        /// </summary>
        /// <param name="routePatternRawText">the raw route text. ex: MyController/MyAction/{id?}</param>
        /// <returns>normalized route text. ex: <code>/MyController/MyAction/{id?}</code></returns>
        private string GetRouteUrl(string routePatternRawText)
        {
            // A null raw pattern is parsed as the empty template, so the root route yields "/".
            var parsedRouteTemplate = TemplateParser.Parse(routePatternRawText ?? string.Empty);

            var normalizedRouteTemplateText = this._mvcRouteTemplateNormalizer.Normalize(parsedRouteTemplate);

            // The normalizer returns text without a leading slash; for "Home/Index/{id?}" the
            // result is "/Home/Index/{id?}".
            return $"/{normalizedRouteTemplateText}";
        }

        /// <summary>
        /// Retrieve the metadata items from an RouteEndpointBuilder
        /// The metadata items will be comprised from the routeEndpointBuilder metadata along with any non-null
        /// metadata items from the first WithMetadata convention of the conventionBuilder.
        /// </summary>
        /// <param name="routeEndpointBuilder">routeEndpointBuilder to check</param>
        /// <param name="endpointConventionBuilder">endpoint builder to check for metadata</param>
        /// <returns>IEnumerable of all the meta data items</returns>
        private static IEnumerable<object> GetMetadataItems(
            RouteEndpointBuilder routeEndpointBuilder,
            DefaultEndpointConventionBuilderAccessor endpointConventionBuilder)
        {
            var metadataItems = new List<object>(routeEndpointBuilder.Metadata);

            var builders = endpointConventionBuilder.Conventions;
            
            if (builders == null)
            {
                return metadataItems;
            }
            
            // Only the first convention whose method name contains "WithMetadata" is read;
            // metadata from any later WithMetadata call is not included.
            var builder = builders
                .Where(i => i.Method.Name.Contains("WithMetadata"))
                .Select(thing => new RoutingEndpointConventionBuilderDelegateAccessor(thing.Target))
                .FirstOrDefault();

            if (builder != null && builder.IsFullyBound && builder.Items != null)
            {
                // Convention metadata is appended after the builder's own metadata, so the
                // builder's HttpMethodMetadata wins in GetRouteVerb.
                metadataItems.AddRange(builder.Items.Where(i => i != null).Select(i => i));
            }

            return metadataItems;
        }

        /// <summary>
        /// Find the specified route verb based on metadata items.
        /// </summary>
        /// <param name="metadataItems">Collection of metadata items from an endpoint builder item</param>
        /// <returns>The HTTP verb or GET since a verb can be undefined</returns>
        private static string GetRouteVerb(IEnumerable<object> metadataItems)
        {
            // Only the first HttpMethodMetadata and its first method count; an endpoint allowing
            // GET and POST is reported once, as whichever is listed first.
            var item = metadataItems.OfType<HttpMethodMetadata>().FirstOrDefault();
            // No verb metadata, or an empty method list, falls back to GET.
            return item?.HttpMethods.FirstOrDefault() ?? "GET";
        }

        /// <summary>
        /// Process a controller action endpoint data source to extract the routes
        /// </summary>
        /// <param name="routes">The collection of routes for which matches should be added to</param>
        /// <param name="endpointDataSource">Endpoint data source to process</param>
        private void ProcessControllerActionEndpointDataSource(List<DiscoveredRouteItem> routes,
            EndpointDataSource endpointDataSource)
        {
            // For each endpoint, create DiscoveredRouteItem(s) from the RoutePattern, the 
            // already matched DiscoveredRouteItem and the corresponding Controller Action Descriptor.
            // The default values must also be extracted from the route and be applied to the matcher.
            // See https://github.com/aspnet/AspNetCore/blob/aa0f024b9b1630c72030bf629c14c2a63aba2bc1/src/Mvc/Mvc.Core/src/Routing/DynamicControllerEndpointMatcherPolicy.cs#L68
            // for more references on how templates are processed during runtime.
            foreach (var endpoint in endpointDataSource.Endpoints)
            {
                try
                {
                    // Only RouteEndpoint carries a RoutePattern; other endpoint kinds have no URL
                    // to report.
                    if (!(endpoint is RouteEndpoint routeEndpoint)) continue;

                    var actionDescriptor = routeEndpoint.Metadata.OfType<ControllerActionDescriptor>()
                        .FirstOrDefault();

                    // Endpoints without a controller action descriptor, such as pages or other
                    // handlers, are left for other mappers.
                    if (actionDescriptor == null || routeEndpoint.RoutePattern == null) continue;

                    var routeTemplate = new RouteTemplate(routeEndpoint.RoutePattern);
                    // Pattern defaults such as controller or action values are passed to the
                    // matcher so that optional segments can be filled the way runtime routing
                    // fills them.
                    var defaultValues =
                        RouteValueDictionary.FromArray(routeEndpoint.RoutePattern.Defaults.ToArray());
                    var matcher = new MvcNetCoreConventionalRouteMatcher(routeTemplate, 
                        defaultValues, 
                        this._mvcRouteTemplateNormalizer, 
                        this._mvcTemplateMatcherWrapperFactory);

                    // A single matcher is built per endpoint, so the mapper only tests the action
                    // against that endpoint's own template.
                    var matchedRoutes =
                        _descriptionToRouteMapper.MapActionDescriptorToConventionalRoutes(actionDescriptor,
                            new[] {matcher});
                    
                    routes.AddRange(matchedRoutes);
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Coverage - ControllActionEndpointDataSource - Skipping discovered endpoint due to unexpected error");
                }
            }
        }
    }
}
