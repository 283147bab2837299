/*
 * Pulls the controller name, route template and configuration object from a Web API
 * controller-context object using reflection alone. The constructor resolves Controller and
 * RouteData on the context type. From that type's assembly it also finds the IHttpRouteData,
 * IHttpRoute and ApiController types by name, to get their Route, RouteTemplate and Configuration
 * properties. BuildController and GetConfiguration both start from GetController. The route is
 * read through the chain RouteData, then Route, then RouteTemplate. Any lookup that fails leaves a
 * null field, and the matching read then returns an empty string or null.
 */
using System;
using System.Reflection;
using DalteNo.Logs;
using NLog;

using LanlaTraNetFramework.RouteCoverage.WebApi;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
	public class HttpControllerContextReflector : IHttpControllerContextReflector
	{
		#region Fields

		private readonly PropertyInfo _controllerProperty;
		private readonly PropertyInfo _routeDataProperty;
		private readonly PropertyInfo _routeDataRouteProperty;
		private readonly PropertyInfo _routeTemplateProperty;
		private readonly Type _apiControllerType;
		private readonly PropertyInfo _apiControllerConfigurationProperty;
		private readonly WebApiController _emptyController = new WebApiController(string.Empty, string.Empty);

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(HttpControllerContextReflector));

		#endregion Fields

		#region Constructors

		public HttpControllerContextReflector(Type controllerContextType)
		{
			_controllerProperty = controllerContextType.GetProperty("Controller", BindingFlags.Instance | BindingFlags.Public);
			if (_controllerProperty == null)
			{
				Logger.Warn(() => $"Failed to find 'Controller' property on type:{controllerContextType.Name}");
			}

			_routeDataProperty = controllerContextType.GetProperty("RouteData", BindingFlags.Instance | BindingFlags.Public);
			if (_routeDataProperty == null)
			{
				Logger.Warn(() => $"Failed to find 'RouteData' property on type:{controllerContextType.Name}");
			}

			// The Web API types are looked up in the assembly that defines the context type, so
			// they match whatever Web API assembly the application actually loaded.
			Assembly webApiAssembly = controllerContextType.Assembly;
			var httpRouteDataType = webApiAssembly.GetType("System.Web.Http.Routing.IHttpRouteData");
			if(httpRouteDataType == null)
			{
				Logger.Warn("Failed to find 'System.Web.Http.Routing.IHttpRouteData' type.");
			}
			else
			{
				// Route is taken from the interface type, and GetValue on that PropertyInfo works
				// for any object implementing the interface.
				_routeDataRouteProperty = httpRouteDataType.GetProperty("Route", BindingFlags.Instance | BindingFlags.Public);
				if (_routeDataRouteProperty == null)
				{
					Logger.Warn(() => $"Failed to find 'Route' property on type:{httpRouteDataType.Name}");
				}
			}

			var httpRouteType = webApiAssembly.GetType("System.Web.Http.Routing.IHttpRoute");
			if(httpRouteType == null)
			{
				Logger.Warn("Failed to find 'System.Web.Http.Routing.IHttpRoute' type.");
			}
			else
			{
				_routeTemplateProperty = httpRouteType.GetProperty("RouteTemplate", BindingFlags.Instance | BindingFlags.Public);
				if (_routeTemplateProperty == null)
				{
					Logger.Warn(() => $"Failed to find 'RouteTemplate' property on type:{httpRouteType.Name}");
				}
				else
				{
					_routeTemplateProperty = httpRouteType.GetProperty("RouteTemplate", BindingFlags.Instance | BindingFlags.Public);
					if (_routeTemplateProperty == null)
					{
						Logger.Warn(() => $"Failed to find 'RouteTemplate' property on type:{httpRouteType.Name}");
					}
				}
			}

			_apiControllerType = webApiAssembly.GetType("System.Web.Http.ApiController");
			if(_apiControllerType == null)
			{
				Logger.Warn("Failed to find 'System.Web.Http.ApiController' type.");
				// Returning early leaves the Configuration property null, so GetConfiguration
				// always returns null for this reflector.
				return;
			}
			_apiControllerConfigurationProperty = _apiControllerType.GetProperty("Configuration", BindingFlags.Instance | BindingFlags.Public);
			if (_apiControllerConfigurationProperty == null)
			{
				Logger.Warn(() => $"Failed to find 'Configuration' property on type: '{_apiControllerType.Name}'.");
			}
		}

		#endregion Constructors

		#region Implemented Interfaces

		#region IHttpControllerContextReflector

		public WebApiController BuildController(object controllerContext)
		{
			if (controllerContext == null)
			{
				return _emptyController;
			}

			object controller = GetController(controllerContext);
			if (controller == null)
			{
				return _emptyController;
			}

			// Type.ToString gives the namespace-qualified name, e.g. a controller class
			// Shop.Api.OrdersController yields "Shop.Api.OrdersController".
			string name = controller.GetType().ToString();
			string route = GetRoute(controllerContext);
			return new WebApiController(name, route);
		}

		public object GetConfiguration(object controllerContext)
		{
			object controller = GetController(controllerContext);
			if (controller == null)
			{
				return null;
			}

			// IsSubclassOf is strict: a controller whose type does not derive from ApiController
			// returns null here.
			if (_apiControllerType == null || !controller.GetType().IsSubclassOf(_apiControllerType))
			{
				return null;
			}

			PropertyInfo pInfo = _apiControllerConfigurationProperty;
			if (pInfo == null)
			{
				return null;
			}

			return pInfo.GetValue(controller, null);
		}

		#endregion IHttpControllerContextReflector

		#endregion Implemented Interfaces

		#region Methods

		/// <summary>
		/// Central read of the Controller property, giving null when the property could not be
		/// resolved in the constructor.
		/// </summary>
		private object GetController(object controllerContext)
		{
			if (_controllerProperty == null)
			{
				return null;
			}
			return _controllerProperty.GetValue(controllerContext);
		}

		/// <summary>
		/// Any missing property or null link in the chain produces an empty string.
		/// </summary>
		private string GetRoute(object controllerContext)
		{
			if (_routeDataProperty == null || _routeDataRouteProperty == null || _routeTemplateProperty == null)
			{
				return string.Empty;
			}

			object routeData = _routeDataProperty.GetValue(controllerContext, null);
			if (routeData == null)
			{
				return string.Empty;
			}

			object route = _routeDataRouteProperty.GetValue(routeData, null);
			if (route == null)
			{
				return string.Empty;
			}

			// The `as string` cast returns null rather than an empty string if the template value
			// is not a string.
			return _routeTemplateProperty.GetValue(route, null) as string;
		}

		#endregion Methods
	}
}
