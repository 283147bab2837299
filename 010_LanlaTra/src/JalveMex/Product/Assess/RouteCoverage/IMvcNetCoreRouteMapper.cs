using System.Collections.Generic;
using System.Reflection;
using LanlaTra.Product.Assess.RouteCoverage;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// Abstracts all methods needed to add a route observation given an Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor object.
    /// </summary>
    public interface IMvcNetCoreRouteMapper
    {
        /// <summary>
        /// Gets a handler method signature given a MethodInfo instance.
        /// </summary>
        /// <param name="methodInfo">A MethodInfo instance of the handler method to analyze and build a signature for.</param>
        /// <returns>A string representation of the given method's signature.</returns>
        string GetSignatureForHandlerMethod(MethodInfo methodInfo);

        /// <summary>
        /// Given a ControllerActionDescriptor instance, return a route item that describes the route
        /// of that attribute route definition.
        /// </summary>
        /// <param name="actionDescriptor">An ActionDescriptor instance containing route metadata.</param>
        /// <param name="apiExplorer">A data source that contains data about observed route items. May be null.</param>
        /// <returns>A DiscoveredRouteItem instance which will contain the necessary information to add the observation to TeamServer.</returns>
        DiscoveredRouteItem MapActionDescriptorToAttributeRoute(
            ControllerActionDescriptor actionDescriptor,
            IApiDescriptionGroupCollectionProvider apiExplorer
        );

        /// <summary>
        /// Given a ControllerActionDescriptor instance and a collection of IMvcNetCoreConventionalRouteMatcher instances,
        /// return one route item per applicable conventional route definition that describes the route
        /// of that attribute route definition.
        /// </summary>
        /// <param name="actionDescriptor">An ActionDescriptor instance containing route metadata.</param>
        /// <param name="routeMatchers">A collection of IMvcNetCoreConventionalRouteMatcher instances; these are the adapter/abstractions over
        /// the routing objects from where route values are sourced for the observation instance.</param>
        /// <returns>One DiscoveredRouteItem instance per given IMvcNetCoreConventionalRouteMatcher instance; such an instance will contain the 
        /// necessary information to add the observation to TeamServer.</returns>
        DiscoveredRouteItem[] MapActionDescriptorToConventionalRoutes(
            ControllerActionDescriptor actionDescriptor,
            IEnumerable<IMvcNetCoreConventionalRouteMatcher> routeMatchers
        );

        /// <summary>
        /// Returns a boolean indcating if the given ControllerActionDescriptor instance has already been
        /// cached by the implementing type.
        /// </summary>
        /// <param name="ad">A ControllerActionDescriptor instance.</param>
        /// <returns></returns>
        bool ExistsInCache(ControllerActionDescriptor ad);
    }
}
