/*
 * Reads a controller context object by reflection to get the controller's type name, its route
 * template and, for controllers derived from ApiController, its configuration. The constructor
 * looks up the Controller and RouteData properties on the context type. It also looks up the
 * route, template and ApiController members on types from the context type's own assembly. Any
 * lookup that fails is logged and left null, and each later read that needs it returns an empty or
 * null result instead.
 */
namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
    using System;
    using System.Reflection;
    using DalteNo.Logs;
    using NLog;

    public class HttpControllerContextReflector : IHttpControllerContextReflector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("HttpControllerContextReflector");
        private readonly WebApiController _emptyController = new WebApiController(string.Empty, string.Empty);
        private readonly PropertyInfo _controllerProperty;
        private readonly PropertyInfo _routeDataProperty;
        private readonly PropertyInfo _routeDataRouteProperty;
        private readonly PropertyInfo _routeTemplateProperty;
        private readonly Type _apiControllerType;
        private readonly PropertyInfo _apiControllerConfigurationProperty;

        public HttpControllerContextReflector(Type controllerContextType)
        {
            this._controllerProperty = controllerContextType.GetProperty("Controller", BindingFlags.Instance | BindingFlags.Public);
            if (this._controllerProperty == null)
            {
                Logger.Warn(() => "Failed to find 'Controller' property on type:" + controllerContextType.Name);
            }

            this._routeDataProperty = controllerContextType.GetProperty("RouteData", BindingFlags.Instance | BindingFlags.Public);
            if (this._routeDataProperty == null)
            {
                Logger.Warn(() => "Failed to find 'RouteData' property on type:" + controllerContextType.Name);
            }

            // The Web API types are looked up in the assembly that defines the context type, so
            // the members found always match the build of those types that the running context
            // comes from.
            Assembly assembly = controllerContextType.Assembly;

            Type httpRouteDataType = assembly.GetType("System.Web.Http.Routing.IHttpRouteData");
            if (httpRouteDataType == null)
            {
                Logger.Warn("Failed to find 'System.Web.Http.Routing.IHttpRouteData' type.");
            }
            else
            {
                // The Route property is taken from the IHttpRouteData interface, so it can read
                // any route data object that implements that interface, whatever its concrete
                // class.
                this._routeDataRouteProperty = httpRouteDataType.GetProperty("Route", BindingFlags.Instance | BindingFlags.Public);
                if (this._routeDataRouteProperty == null)
                {
                    Logger.Warn(() => "Failed to find 'Route' property on type:" + httpRouteDataType.Name);
                }
            }

            Type httpRouteType = assembly.GetType("System.Web.Http.Routing.IHttpRoute");
            if (httpRouteType == null)
            {
                Logger.Warn("Failed to find 'System.Web.Http.Routing.IHttpRoute' type.");
            }
            else
            {
                this._routeTemplateProperty = httpRouteType.GetProperty("RouteTemplate", BindingFlags.Instance | BindingFlags.Public);
                if (this._routeTemplateProperty == null)
                {
                    Logger.Warn(() => "Failed to find 'RouteTemplate' property on type:" + httpRouteType.Name);
                }
                else
                {
                    this._routeTemplateProperty = httpRouteType.GetProperty("RouteTemplate", BindingFlags.Instance | BindingFlags.Public);
                    if (this._routeTemplateProperty == null)
                    {
                        Logger.Warn(() => "Failed to find 'RouteTemplate' property on type:" + httpRouteType.Name);
                    }
                }
            }

            this._apiControllerType = assembly.GetType("System.Web.Http.ApiController");
            if (this._apiControllerType == null)
            {
                Logger.Warn("Failed to find 'System.Web.Http.ApiController' type.");
                // Returning early leaves the Configuration property null, and GetConfiguration
                // checks for that before use.
                return;
            }

            this._apiControllerConfigurationProperty = this._apiControllerType.GetProperty("Configuration", BindingFlags.Instance | BindingFlags.Public);
            if (this._apiControllerConfigurationProperty == null)
            {
                Logger.Warn(() => "Failed to find 'Configuration' property on type:" + this._apiControllerType.Name);
            }
        }

        public WebApiController BuildController(object controllerContext)
        {
            if (controllerContext == null)
            {
                return this._emptyController;
            }

            object controller = this.GetController(controllerContext);
            if (controller == null)
            {
                return this._emptyController;
            }

            // The controller's runtime type in namespace-qualified form. For example, a class
            // Orders in namespace Shop.Api yields "Shop.Api.Orders".
            string controllerName = controller.GetType().ToString();
            // The route may be empty when any step of the lookup is missing, or null when the
            // template value is not a string.
            string route = this.GetRoute(controllerContext);
            return new WebApiController(controllerName, route);
        }

        /// <summary>
        /// Returns null when any piece is missing: no controller, no ApiController type or
        /// Configuration property, or a controller type that does not derive from ApiController.
        /// </summary>
        public object GetConfiguration(object controllerContext)
        {
            object controller = this.GetController(controllerContext);
            if (controller == null)
            {
                return null;
            }

            if (this._apiControllerType == null || this._apiControllerConfigurationProperty == null)
            {
                return null;
            }

            // IsSubclassOf is false for ApiController itself, so only strict subclasses pass. The
            // check keeps the Configuration getter from being invoked on an object of an unrelated
            // type.
            if (!controller.GetType().IsSubclassOf(this._apiControllerType))
            {
                return null;
            }

            return this._apiControllerConfigurationProperty.GetValue(controller, null);
        }

        /// <summary>
        /// Returns null when the Controller property was not found, so callers treat a missing
        /// property like a context without a controller.
        /// </summary>
        private object GetController(object controllerContext)
        {
            if (this._controllerProperty == null)
            {
                return null;
            }

            return this._controllerProperty.GetValue(controllerContext);
        }

        /// <summary>
        /// Walks from RouteData to its Route and then to its RouteTemplate. A missing property, or
        /// a null value at either of the first two steps, gives empty text.
        /// </summary>
        private string GetRoute(object controllerContext)
        {
            if (this._routeDataProperty == null || this._routeDataRouteProperty == null || this._routeTemplateProperty == null)
            {
                return string.Empty;
            }

            object httpRouteData = this._routeDataProperty.GetValue(controllerContext, null);
            if (httpRouteData == null)
            {
                return string.Empty;
            }

            object httpRoute = this._routeDataRouteProperty.GetValue(httpRouteData, null);
            if (httpRoute == null)
            {
                return string.Empty;
            }

            return this._routeTemplateProperty.GetValue(httpRoute, null) as string;
        }
    }
}
