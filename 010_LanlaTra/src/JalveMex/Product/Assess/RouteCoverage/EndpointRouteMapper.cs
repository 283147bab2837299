/*
 * Discovers the HTTP routes an ASP.NET Core app exposes through endpoint routing and turns each
 * one into a DiscoveredRouteItem. GetEndpointRoutes walks the endpoint data sources of every
 * RouteOptions through accessor wrappers, then picks one of three processors by the source's
 * runtime type name. Controller endpoints are handed to the injected conventional-route mapper.
 * Other endpoints are built here from the route pattern, the request delegate's location and the
 * HTTP method metadata. All processors append to one list created per call, and most per-endpoint
 * failures are logged and skipped so discovery carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Extensions.Options;
using NLog;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Reflection;

namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// Holds no mutable state beyond its injected collaborators, so each GetEndpointRoutes call
    /// works only on its own result list.
    /// </summary>
    public class EndpointRouteMapper : IEndpointRouteMapper
    {
        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("EndpointRouteMapper");
        private readonly IRouteOptionsEndpointDataSourceAccessorFactory _routeOptionsEndpointDataSourceAccessorFactory;
        private readonly IMvcNetCoreRouteMapper _descriptionToRouteMapper;
        private readonly IMvcRouteTemplateNormalizer _mvcRouteTemplateNormalizer;
        private readonly IMvcTemplateMatcherWrapperFactory _mvcTemplateMatcherWrapperFactory;
        /// <summary>
        /// Only ProcessModelEndpointDataSource consults these filters; an endpoint is dropped if
        /// any single filter matches its location and URL.
        /// </summary>
        private readonly IEnumerable<IRouteFilter> _routeFilters;

        public EndpointRouteMapper(
            IRouteOptionsEndpointDataSourceAccessorFactory routeOptionsEndpointDataSourceAccessorFactory,
            IMvcNetCoreRouteMapper descriptionToRouteMapper,
            IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer,
            IMvcTemplateMatcherWrapperFactory mvcTemplateMatcherWrapperFactory,
            IEnumerable<IRouteFilter> routeFilters
        )
        {
            _routeOptionsEndpointDataSourceAccessorFactory = routeOptionsEndpointDataSourceAccessorFactory;
            _descriptionToRouteMapper = descriptionToRouteMapper;
            _mvcRouteTemplateNormalizer = mvcRouteTemplateNormalizer;
            _mvcTemplateMatcherWrapperFactory = mvcTemplateMatcherWrapperFactory;
            _routeFilters = routeFilters;
        }

        /// <summary>
        /// A null routeOptions returns an empty list. Options whose accessor is not fully bound or
        /// has no data sources add nothing. Each RouteOptions' Value is read once per call.
        /// </summary>
        public async Task<List<DiscoveredRouteItem>> GetEndpointRoutes(IEnumerable<IOptions<RouteOptions>> routeOptions, CancellationToken cancellationToken)
        {
            var routes = new List<DiscoveredRouteItem>();

            Logger.Debug(() => "GetEndpointRoutes will process for Endpoint Routes.");
            if (routeOptions != null)
            {
                foreach (var routeOption in routeOptions.Select(r => r.Value))
                {
                    // The accessor reaches the endpoint data sources held by RouteOptions;
                    // IsFullyBound false means that lookup could not be made, so the option is
                    // skipped.
                    var routeOptionsEndpointDataSourceAccessor = _routeOptionsEndpointDataSourceAccessorFactory.Create(routeOption);
                    if (routeOptionsEndpointDataSourceAccessor.IsFullyBound == false
                        || routeOptionsEndpointDataSourceAccessor.EndpointDataSources == null)
                    {
                        continue;
                    }

                    // Created per RouteOptions, so a data source listed twice in one option is
                    // processed once. A source reached through two different options is processed
                    // for each of them.
                    var processedEndpointDataSourceInstances = new HashSet<EndpointDataSource>();

                    foreach (var endpointDataSource in routeOptionsEndpointDataSourceAccessor.EndpointDataSources)
                    {
                        if (!processedEndpointDataSourceInstances.Add(endpointDataSource))
                        {
                            continue;
                        }

                        var type = endpointDataSource.GetType();

                        // Types are matched by namespace and name strings, so the code needs no
                        // compile-time reference to these classes.
                        if (type?.Namespace == "Microsoft.AspNetCore.Mvc.Routing"
                            && type.Name == "ControllerActionEndpointDataSource")
                        {
                            ProcessControllerActionEndpointDataSource(routes, endpointDataSource);
                        }
                        else if (type?.Namespace == "Microsoft.AspNetCore.Routing"
                            && type.Name == "RouteEndpointDataSource")
                        {
                            ProcessRouteEndpointDataSource(routes, endpointDataSource);
                        }
                        else if (type?.Namespace == "Microsoft.AspNetCore.Routing"
                            && type.Name == "ModelEndpointDataSource")
                        {
                            // An ArgumentException here comes from code outside the per-builder
                            // try block in ProcessModelEndpointDataSource. It triggers one retry
                            // after a five-second wait, and a second ArgumentException is
                            // swallowed. Task.Delay observes the token, so cancelling during the
                            // wait ends the whole call with an exception.
                            try
                            {
                                ProcessModelEndpointDataSource(routes, endpointDataSource);
                            }
                            catch (ArgumentException e)
                            {
                                Logger.Debug(() => $"ArgumentException within ProcessModelEndpointDataSource. Waiting a few seconds and retrying again. Error: {e}");
                                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                                try
                                {
                                    ProcessModelEndpointDataSource(routes, endpointDataSource);
                                }
                                catch (ArgumentException)
                                {
                                }
                            }
                        }
                        else
                        {
                            // Any other data source type is logged and ignored, so its endpoints
                            // never show up in the result.
                            Logger.Debug($"Skipping EndpointDataSource - Type: '{type.FullName}'");
                        }
                    }
                }
            }

            return routes;
        }

        /// <summary>
        /// Works on builders rather than built endpoints. Each builder is checked in order: health
        /// check, gRPC handler, then a general endpoint that needs a known delegate location. An
        /// exception inside one builder is logged, and the loop moves on to the next.
        /// </summary>
        private void ProcessModelEndpointDataSource(List<DiscoveredRouteItem> routes, EndpointDataSource endpointDataSource)
        {
            var modelEndpointDataSourceAccessor = new ModelEndpointDataSourceAccessor(endpointDataSource);
            if (modelEndpointDataSourceAccessor.IsFullyBound == false
                || modelEndpointDataSourceAccessor.EndpointConventionBuilders == null) {
                return;
            }

            foreach (var defaultEndpointConventionBuilderAccessor in modelEndpointDataSourceAccessor.EndpointConventionBuilders)
            {
                try
                {
                    // Builders that are null, unbound, or not RouteEndpointBuilder have no route
                    // pattern to read, so they are skipped.
                    if (defaultEndpointConventionBuilderAccessor == null
                        || defaultEndpointConventionBuilderAccessor.IsFullyBound == false
                        || !(defaultEndpointConventionBuilderAccessor.EndpointBuilder is RouteEndpointBuilder routeEndpointBuilder))
                    {
                        continue;
                    }

                    var url = GetRouteUrl(routeEndpointBuilder.RoutePattern.RawText);

                    // The type of the delegate's target object is what tells health-check and gRPC
                    // handlers apart from ordinary endpoints.
                    var type = routeEndpointBuilder.RequestDelegate?.Target?.GetType();
                    if (type != null
                        && type.Namespace == "Microsoft.AspNetCore.Diagnostics.HealthChecks"
                        && type.Name == "HealthCheckMiddleware")
                    {
                        // Health checks are always recorded as GET, and route filters are not
                        // applied to them.
                        routes.Add(new DiscoveredRouteItem($"Health Check: {url}", "ASP.NET Core MVC", HttpMethods.Get, url));
                        continue;
                    }

                    if (type != null
                        && type.Namespace == "Grpc.AspNetCore.Server.Internal.CallHandlers")
                    {
                        // For gRPC the filter location is the handler type's full name, not a
                        // delegate location. GrpcHelper derives the method value from the handler
                        // type.
                        var location = $"{type.Namespace}.{type.Name}";
                        if (_routeFilters.Any(i => i.MatchesFilter(location, url)))
                        {
                            continue;
                        }

                        var grpcMethod = GrpcHelper.GetGrpcMethod(type);
                        routes.Add(new DiscoveredRouteItem($"gRPC Endpoint: {url}", "gRPC", grpcMethod, url));
                        continue;
                    }

                    var delegateLocation = RequestDelegateHelper.GetLocationInformation(routeEndpointBuilder);
                    // Filtering happens only when both URL and location are non-null. GetRouteUrl
                    // never returns null, so in practice this depends on the location alone.
                    if (url != null && delegateLocation != null && _routeFilters.Any(i => i.MatchesFilter(delegateLocation, url)))
                    {
                        continue;
                    }

                    // Endpoints whose delegate location is empty or "Unknown" are dropped
                    // silently.
                    if (string.IsNullOrEmpty(delegateLocation) || delegateLocation == "Unknown")
                    {
                        continue;
                    }

                    // The verb comes from the builder metadata plus any items added through
                    // WithMetadata conventions, which are not yet in the builder's Metadata at
                    // this point.
                    var method = GetRouteVerb(GetMetadataItems(routeEndpointBuilder, defaultEndpointConventionBuilderAccessor));
                    routes.Add(new DiscoveredRouteItem($"Endpoint in {delegateLocation}: {url}", "ASP.NET Core MVC", method, url));
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Coverage - Skipping discovered endpoint due to unexpected error");
                }
            }
        }

        /// <summary>
        /// A null RawText becomes an empty template. The result always starts with "/", followed by
        /// whatever the normalizer returns for the parsed template.
        /// </summary>
        private string GetRouteUrl(string routePatternRawText)
        {
            var template = routePatternRawText ?? string.Empty;
            var routeTemplate = TemplateParser.Parse(template);
            var normalized = _mvcRouteTemplateNormalizer.Normalize(routeTemplate);
            return "/" + normalized;
        }

        /// <summary>
        /// Returns a new list, so the builder's Metadata collection is never modified. Only the
        /// first convention delegate whose method name contains "WithMetadata" is inspected, and
        /// its captured items are read through an accessor on the delegate's Target.
        /// </summary>
        private static IEnumerable<object> GetMetadataItems(RouteEndpointBuilder routeEndpointBuilder, DefaultEndpointConventionBuilderAccessor endpointConventionBuilder)
        {
            var metadataItems = new List<object>(routeEndpointBuilder.Metadata);

            var conventions = endpointConventionBuilder.Conventions;
            if (conventions != null)
            {
                var withMetadata = conventions.Where(i => i.Method.Name.Contains("WithMetadata"));
                var routingEndpointConventionBuilderDelegateAccessor = withMetadata.Select(i => new RoutingEndpointConventionBuilderDelegateAccessor(i.Target)).FirstOrDefault();

                if (routingEndpointConventionBuilderDelegateAccessor != null)
                {
                    // The loop runs at most once, because both paths break; an unbound accessor or
                    // null Items adds nothing.
                    while (true)
                    {
                        if (routingEndpointConventionBuilderDelegateAccessor.IsFullyBound == false ||
                            routingEndpointConventionBuilderDelegateAccessor.Items == null)
                        {
                            break;
                        }

                        // Null items are left out so that the OfType search in GetRouteVerb sees
                        // only real metadata.
                        metadataItems.AddRange(routingEndpointConventionBuilderDelegateAccessor.Items.Where(i => i != null).Select(i => i));
                        break;
                    }
                }
            }

            return metadataItems;
        }

        /// <summary>
        /// Takes the first HttpMethodMetadata and its first method. For example, metadata listing
        /// POST then PUT yields POST. With no such metadata, or an empty method list, the result is
        /// GET.
        /// </summary>
        private static string GetRouteVerb(IEnumerable<object> metadataItems)
        {
            var httpMethodMetadata = metadataItems.OfType<HttpMethodMetadata>().FirstOrDefault();
            var method = httpMethodMetadata?.HttpMethods.FirstOrDefault();
            if (method == null)
            {
                method = HttpMethods.Get; //This is not specific in the endpoint builder, but is a "catch all method".
            }

            return method;
        }

        /// <summary>
        /// For each RouteEndpoint that carries a ControllerActionDescriptor and a route pattern,
        /// this wraps the pattern and its defaults in a conventional route matcher and lets the
        /// mapper produce the route items. That can be zero or many per endpoint.
        /// </summary>
        private void ProcessControllerActionEndpointDataSource(List<DiscoveredRouteItem> routes, EndpointDataSource endpointDataSource)
        {
            foreach (var endpoint in endpointDataSource.Endpoints)
            {
                try
                {
                    if (!(endpoint is RouteEndpoint routeEndpoint))
                    {
                        continue;
                    }

                    var controllerActionDescriptor = routeEndpoint.Metadata.OfType<ControllerActionDescriptor>().FirstOrDefault();
                    if (controllerActionDescriptor == null)
                    {
                        continue;
                    }

                    if (routeEndpoint.RoutePattern == null)
                    {
                        continue;
                    }

                    var routeTemplate = new RouteTemplate(routeEndpoint.RoutePattern);

                    // The pattern defaults are copied into a RouteValueDictionary so the matcher
                    // can fill in omitted segments such as a default action.
                    var defaults = RouteValueDictionary.FromArray(routeEndpoint.RoutePattern.Defaults.ToArray());
                    var conventionalRouteContext = new MvcNetCoreConventionalRouteMatcher(routeTemplate, defaults, _mvcRouteTemplateNormalizer, _mvcTemplateMatcherWrapperFactory);
                    var routeItems = _descriptionToRouteMapper.MapActionDescriptorToConventionalRoutes(controllerActionDescriptor, new[] { conventionalRouteContext });

                    routes.AddRange(routeItems);
                }
                catch (BadImageFormatException e)
                {
                    Logger.Warn($"Coverage - ControllerActionEndpointDataSource - Skipping discovered endpoint due to unexpected error: {e}");
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Coverage - ControllerActionEndpointDataSource - Skipping discovered endpoint due to unexpected error");
                }
            }
        }

        /// <summary>
        /// Unlike the model path, route filters are not applied here. Endpoints without
        /// HttpMethodMetadata are skipped, so GetRouteVerb's GET fallback never applies in this
        /// method.
        /// </summary>
        private void ProcessRouteEndpointDataSource(List<DiscoveredRouteItem> routes, EndpointDataSource endpointDataSource)
        {
            foreach (var endpoint in endpointDataSource.Endpoints)
            {
                try
                {
                    if (!(endpoint is RouteEndpoint routeEndpoint))
                    {
                        continue;
                    }

                    if (routeEndpoint.RoutePattern == null)
                    {
                        continue;
                    }

                    var url = GetRouteUrl(routeEndpoint.RoutePattern.RawText);

                    // RequestDelegate is dereferenced without a null check. If it is null, the
                    // exception is caught below and the endpoint is skipped.
                    var type = routeEndpoint.RequestDelegate.Target?.GetType();
                    if (type != null
                        && type.Namespace == "Microsoft.AspNetCore.Diagnostics.HealthChecks"
                        && type.Name == "HealthCheckMiddleware")
                    {
                        // The health-check test comes before the metadata check, so health checks
                        // are kept even when they declare no HTTP methods.
                        routes.Add(new DiscoveredRouteItem($"Health Check: {url}", "ASP.NET Core MVC", HttpMethods.Get, url));
                        continue;
                    }

                    var httpMethodMetadata = routeEndpoint.Metadata.OfType<HttpMethodMetadata>().FirstOrDefault();
                    if (httpMethodMetadata == null)
                    {
                        continue;
                    }

                    // The location is taken from the RequestDelegate here, while the model path
                    // passes the whole builder to the helper.
                    var location = RequestDelegateHelper.GetLocationInformation(routeEndpoint.RequestDelegate);
                    if (string.IsNullOrEmpty(location) || location == "Unknown")
                    {
                        Logger.Debug($"Coverage - RouteEndpointDataSource - Skipping '{url}' because the method location could not be determined.");
                        continue;
                    }

                    var method = GetRouteVerb(routeEndpoint.Metadata);
                    routes.Add(new DiscoveredRouteItem($"Endpoint in {location}: {url}", "ASP.NET Core MVC", method, url));
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Coverage - RouteEndpointDataSource - Skipping discovered endpoint due to unexpected error");
                }
            }
        }
    }
}
