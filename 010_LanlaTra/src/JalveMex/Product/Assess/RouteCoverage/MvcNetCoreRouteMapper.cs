using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing.Template;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public partial class MvcNetCoreRouteMapper : IMvcNetCoreRouteMapper
    {
        private readonly IRouteSignatureBuilder _routeSignatureBuilder;
        private readonly IMvcRouteTemplateNormalizer _mvcRouteTemplateNormalizer;
        private readonly IMvcRoutePatternMatcher _urlPatternMatcher;
        private readonly IMvcUrlBuilder _urlBuilder;
        /// <summary>
        /// Keyed by MethodInfo so each handler's signature is built once, even when it is reached
        /// through several conventional routes or calls from several threads.
        /// </summary>
        private readonly ConcurrentDictionary<MethodInfo, string> _signatureCache = new ConcurrentDictionary<MethodInfo, string>();
        private static readonly ILogger Logger = NLogManager.CreateLogger("MvcNetCoreRouteMapper");

        public MvcNetCoreRouteMapper(IRouteSignatureBuilder routeSignatureBuilder, IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer, IMvcRoutePatternMatcher urlPatternMatcher, IMvcUrlBuilder urlBuilder)
        {
            _routeSignatureBuilder = routeSignatureBuilder;
            _mvcRouteTemplateNormalizer = mvcRouteTemplateNormalizer;
            _urlPatternMatcher = urlPatternMatcher;
            _urlBuilder = urlBuilder;
        }

        public string GetSignatureForHandlerMethod(MethodInfo methodInfo)
        {
            // GetOrAdd may run the factory more than once under contention, but only one result is
            // stored.
            return _signatureCache.GetOrAdd(methodInfo, info =>
                _routeSignatureBuilder.CreateSignature(info.DeclaringType, info));
        }

        /// <summary>
        /// Given an action descriptor that uses attribute routing, return an api gateway event instance which represents the route.
        /// </summary>
        public DiscoveredRouteItem MapActionDescriptorToAttributeRoute(ControllerActionDescriptor actionDescriptor, IApiDescriptionGroupCollectionProvider apiExplorer)
        {
            if (actionDescriptor.AttributeRouteInfo == null)
            {
                throw new ArgumentException($"The {nameof(ControllerActionDescriptor)} does not use attribute routing.", nameof(actionDescriptor));
            }

            // Computing the signature also puts the method in the cache, which ExistsInCache
            // reports on.
            var signature = GetSignatureForHandlerMethod(actionDescriptor.MethodInfo);
            string url;
            string method;

            if (TryGetApiDescription(apiExplorer, actionDescriptor, out var apiDescription))
            {
                // The API explorer's relative path has no leading slash, so one is added:
                // "api/items/{id}" becomes "/api/items/{id}".
                url = $"/{apiDescription.RelativePath}";
                method = apiDescription.HttpMethod;
            }
            else
            {
                // Using action's AttributeRouteInfo directly doesn't usually have a leading / in the template (weird!)
                // The following 2 lines and method will workaround that problem and possibly fix url building issues all together.
                url = $"/{GetUrlFromTemplate(actionDescriptor.AttributeRouteInfo.Template)}";

                // HttpMethod canonical may have null (eg: attached via AcceptVerbs).
                method = RouteCoverageReflectionHelper.GetHttpMethodActionConstraintHttpMethods(actionDescriptor.ActionConstraints)?.FirstOrDefault();
            }

            var id = RouteCoverageUtils.ConvertToValidCoverageUri(url, null);
            // Below 3 lines is to make sure that no empty string values and just put null if no verbs found at all from the route.
            // Otherwise "" would get sent to backend and would get converted to "GET" through trace resolution.
            // Null would directly just convert to "GET" and shown in GET requests not some weird empty strings for verbs.
            if (string.IsNullOrEmpty(method))
            {
                method = null;
            }
            return new DiscoveredRouteItem(signature, "ASP.NET Core MVC", method, id);
        }


        public bool ExistsInCache(ControllerActionDescriptor ad)
        {
            return _signatureCache.ContainsKey(ad.MethodInfo);
        }

        /// <summary>
        /// A null template gives null, which turns into "/" after the caller prefixes the slash.
        /// </summary>
        private string GetUrlFromTemplate(string routeTemplate)
        {
            if (routeTemplate == null)
            {
                return null;
            }

            // Parsing and normalizing drops optional parameters, so "api/{id?}" becomes "api".
            var template = TemplateParser.Parse(routeTemplate);
            return _mvcRouteTemplateNormalizer.Normalize(template);
        }

        /// <summary>
        /// Returns one item per matcher whose template, filled with the action's route values,
        /// matches back to those same values; an action that fits no conventional route gets an
        /// empty array.
        /// </summary>
        public DiscoveredRouteItem[] MapActionDescriptorToConventionalRoutes(ControllerActionDescriptor actionDescriptor, IEnumerable<IMvcNetCoreConventionalRouteMatcher> routeMatchers)
        {
            var response = new List<DiscoveredRouteItem>();

            // We try to determine each url
            foreach (var routeMatcher in routeMatchers)
            {
                string url = routeMatcher.NormalizedTemplateString;
                // Placeholders such as {controller} and {action} are filled from the action's
                // route values, e.g. "{controller}/{action}" with Home/Index becomes
                // "/Home/Index".
                url = _urlBuilder.Build(url, actionDescriptor.RouteValues);

                // Rejects routes whose built url doesn't parse under this template or whose values
                // disagree, e.g. a template with a fixed controller default.
                if (!_urlPatternMatcher.IsMatch(url, actionDescriptor.RouteValues, routeMatcher))
                {
                    continue;
                }

                var signature = GetSignatureForHandlerMethod(actionDescriptor.MethodInfo);
                var method = RouteCoverageReflectionHelper.GetHttpMethodActionConstraintHttpMethods(actionDescriptor.ActionConstraints)?.FirstOrDefault();

                // Below 3 lines is to make sure that no empty string values and just put null if no verbs found at all from the route.
                // Otherwise "" would get sent to backend and would get converted to "GET" through trace resolution.
                // Null would directly just convert to "GET" and shown in GET requests not some weird empty strings for verbs.
                if (string.IsNullOrEmpty(method))
                {
                    method = null;
                }

                var id = RouteCoverageUtils.ConvertToValidCoverageUri(url, null);
                response.Add(new DiscoveredRouteItem(signature, "ASP.NET Core MVC", method, id));
            }

            return response.ToArray();
        }
    }
}
