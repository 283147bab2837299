/*
 * Reads the routes registered in RouteTable.Routes and turns each one into a RoutePattern that
 * other parts of route coverage can use. On the first successful call, it finds System.Web.Mvc
 * among the given assemblies and caches reflection handles to MVC types. If that step fails, null
 * is returned and the lookup is tried again on the next call. Ignored routes and entries that are
 * not Route are dropped. The defaults and constraints of each remaining route are copied along
 * with their runtime type names, and its data tokens are handed to PopulateDirectMethodInfo. Any
 * exception is logged and turned into a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Routing;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using Newtonsoft.Json;
using JetBrains.Annotations;
using NLog;


namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc
{
	public partial class SystemWebMvcRoutePatternParser : IMvcRoutePatternParser
	{
		/// <summary>
		/// Holds the MVC types and the property looked up by name, since System.Web.Mvc is reached
		/// through reflection here.
		/// </summary>
		private record ReflectionTypes(Type IgnoreRoute, Type MethodInfoActionDescriptor, PropertyInfo MethodInfoProperty);

		/// <summary>
		/// Stays null until InitializeReflectionTypes succeeds. Failed attempts leave it null, so
		/// each later call repeats the lookup.
		/// </summary>
		private ReflectionTypes? _mvcReflectionTypes;
		
		/// <summary>
		/// Whether the discovered route patterns are written to the debug log.
		/// </summary>
		private readonly bool _logDiscoveredRoutes;

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SystemWebMvcRoutePatternParser));

		public SystemWebMvcRoutePatternParser(IConfiguration configuration)
		{
			// Read once, when the parser is constructed.
			_logDiscoveredRoutes = configuration.GetBoolValue("agent.dotnet.debug.log_discovered_routes");
		}

		/// <summary>
		/// Builds a set of route patterns by inspecting the HttpApplication.Routes configuration
		/// </summary>
		/// <param name="assemblies">A list of assemblies used to supplement the route pattern list.</param>
		/// <returns>Full list of Route objects from the application's HttpApplication.Routes.</returns>
		[CanBeNull]
		public List<RoutePattern>? GetRoutePatterns([NotNull] Assembly[] assemblies)
		{
			try
			{
				if (_mvcReflectionTypes is null)
				{
					// Matches the simple assembly name exactly.
					var mvcAssembly = Array.Find(assemblies, asm => asm.GetName().Name == "System.Web.Mvc");
					if (mvcAssembly is null)
					{
						var exc = new ApplicationException("Expected to find System.Web.Mvc in assembly list but did not.");
						Logger.Warn(exc, "Did not find System.Web.Mvc in assembly list. Skipping discovery of MVC routes.");
						return null;
					}
					_mvcReflectionTypes = InitializeReflectionTypes(mvcAssembly);
					if (_mvcReflectionTypes is null)
					{
						Logger.Warn("Failed to initialize types used to discover MVC routes. Agent may not accurately discover MVC routes in this application.");
						return null;
					}
				}

				// IgnoreRouteInternal instances are excluded by exact type comparison. The "is
				// Route" test drops other RouteBase implementations, so the cast in Select never
				// yields null.
				var routes = RouteTable.Routes.Where(routeBase =>
				{
					return routeBase.GetType() != _mvcReflectionTypes.IgnoreRoute && routeBase is Route;
				}).Select(r => r as Route).ToList();

				var discoveredPatterns = BuildRoutePatternList(routes);

				if (_logDiscoveredRoutes)
				{
					// Serialization failures are caught inside the message builder, so they
					// produce an error text instead of aborting route discovery.
					Logger.Debug(() =>
					{
						string serialized;
						try
						{
							// ReferenceLoopHandling.Ignore skips cyclic references among the
							// copied default and constraint objects.
							serialized = JsonConvert.SerializeObject(discoveredPatterns,
								new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
						}
						catch (Exception e)
						{
							serialized = $"<error serializing object: {e}>";
						}

						return $"Discovered Route Patterns: {serialized}";
					});
				}

				return discoveredPatterns;
			}
			catch (Exception ex)
			{
				// Any failure during discovery ends here, and the method returns null.
				Logger.Warn(ex, "Coverage - Error getting route pattern.");
			}

			return null;
		}

		/// <summary>
		/// Each of the three lookups must succeed. The first one that is missing logs a warning and
		/// makes the whole result null.
		/// </summary>
		private static ReflectionTypes? InitializeReflectionTypes(Assembly mvcAssembly)
		{
			// Uses "+" because the type is nested inside RouteCollectionExtensions.
			var ignoreRoute = mvcAssembly.GetType("System.Web.Mvc.RouteCollectionExtensions+IgnoreRouteInternal");
			if (ignoreRoute is null)
			{
				Logger.Warn("Failed to find System.Web.Mvc.RouteCollectionExtensions+IgnoreRouteInternal type in System.Web.Mvc");
				return null;
			}

			var methodInfoActionDescriptor = mvcAssembly.GetType("System.Web.Mvc.IMethodInfoActionDescriptor");
			if (methodInfoActionDescriptor is null)
			{
				Logger.Warn("Failed to find System.Web.Mvc.IMethodInfoActionDescriptor type in System.Web.Mvc");
				return null;
			}
			var methodInfoProperty = methodInfoActionDescriptor.GetProperty("MethodInfo");
			if (methodInfoProperty is null)
			{
				Logger.Warn("Failed to find MethodInfo property on System.Web.Mvc.IMethodInfoActionDescriptor type in System.Web.Mvc");
				return null;
			}
			return new ReflectionTypes(ignoreRoute, methodInfoActionDescriptor, methodInfoProperty);
		}

		/// <summary>
		/// Build a list of RoutePattern classes from a list of Route.
		/// </summary>
		/// <param name="routes">The routes to be converted to RoutePattern class</param>
		/// <returns></returns>
		private List<RoutePattern> BuildRoutePatternList(List<Route> routes)
		{
			List<RoutePattern> routePatternList = new List<RoutePattern>();

			foreach (Route? route in routes)
			{
				// Null entries are skipped.
				if (route is null) continue;

				RoutePattern routePattern = new RoutePattern();
				routePattern.Url = route.Url;

				if (route.Defaults != null)
				{
					// Get default routes
					foreach (var defaultItem in route.Defaults)
					{
						var defaultItemValue = defaultItem.Value;

						// Null values are skipped because their type name cannot be taken.
						// ObjectType uses Type.ToString, giving the full name, such as
						// "System.String", that MvcUrlPredictor compares against.
						if (defaultItemValue != null)
						{
							RouteItemDictionaryValue rv = new RouteItemDictionaryValue()
							{
								ObjectType = defaultItemValue.GetType().ToString(),
								Object = defaultItemValue,
							};

							routePattern.Defaults.Add(defaultItem.Key, rv);
						}
					}
				}

				if (route.Constraints != null)
				{
					foreach (var constraint in route.Constraints)
					{
						var itemValue = constraint.Value;

						if (itemValue != null)
						{
							RouteItemDictionaryValue rv = new RouteItemDictionaryValue()
							{
								ObjectType = itemValue.GetType().ToString(),
								Object = itemValue,
							};
							routePattern.Constraints.Add(constraint.Key, rv);
						}
					}
				}

				if (route.DataTokens != null)
				{
					// Handles only the data tokens. The URL, defaults and constraints have already
					// been filled in above.
					PopulateDirectMethodInfo(routePattern, route.DataTokens);
				}

				routePatternList.Add(routePattern);
			}
			return routePatternList;
		}
	}
}
