using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Routing;

using DalteNo.Configurations;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.RouteCoverage
{
	/// <summary>
	///  Parse MVC routes using ASP.NET MVC model from System.Web.Mvc.
	/// </summary>
	public partial class SystemWebMvcRoutePatternParser : IMvcRoutePatternParser
	{
		/// <summary>
		/// Null until InitializeReflectionTypes succeeds. A failed lookup leaves it null, so the
		/// next call repeats the search.
		/// </summary>
		private ReflectionTypes _mvcReflectionTypes;
		private readonly bool   _logDiscoveredRoutes;

		/// <summary>
		///  Construct a System.Web.Mvc route parser.
		/// </summary>
		public SystemWebMvcRoutePatternParser(IConfiguration configuration)
		{
			_logDiscoveredRoutes = configuration.GetBoolValue("agent.dotnet.debug.log_discovered_routes");
		}

		public List<RoutePattern> GetRoutePatterns(System.Reflection.Assembly[] assemblies)
		{
			try
			{
				List<RoutePattern> discoveredPatterns;

				// Only use reflection to find the assembly once. The optimization here is to _only_ spend the time at this
				// level once. We could be dealing with lots and lots of reflection here.
				if (_mvcReflectionTypes == null)
				{
					// Matches the simple assembly name exactly, and the first match wins.
					Assembly mvcAssembly = Array.Find(assemblies, asm => asm.GetName().Name == "System.Web.Mvc");
					if (mvcAssembly == null)
					{
						ApplicationException problem =
							new ApplicationException("Expected to find System.Web.Mvc in assembly list but did not.");
						Logger.Warn(problem, "Did not find System.Web.Mvc in assembly list. Skipping discovery of MVC routes.");
						// Callers get null, not an empty list, when MVC routes cannot be
						// discovered.
						return null;
					}

					_mvcReflectionTypes = InitializeReflectionTypes(mvcAssembly);
					if (_mvcReflectionTypes == null)
					{
						Logger.Warn(
							"Failed to initialize types used to discover MVC routes. Agent may not accurately discover MVC routes in this application.");
						return null;
					}
				}

				// RouteTable.Routes is read on every call, so routes registered later are
				// included. Only Route instances are kept, and other RouteBase types are dropped.
				// The IgnoreRoute test compares the exact runtime type.
				List<Route> routes = System.Web.Routing.RouteTable.Routes
				    .Where(routeBase => routeBase.GetType() != _mvcReflectionTypes.IgnoreRoute && routeBase is Route)
				    .Select(r => r as Route).ToList();

				discoveredPatterns = BuildRoutePatternList(routes);

				if (_logDiscoveredRoutes)
				{
					// The lambda overload defers JSON serialization, so it only happens when debug
					// logging is enabled.
					Logger.Debug(
						() => "Discovered Route Patterns: " + Newtonsoft.Json.JsonConvert.SerializeObject(discoveredPatterns));
				}

				return discoveredPatterns;
			}
			catch (Exception exception)
			{
				// Any failure, including in the filtering or serialization above, is logged and
				// turned into a null result.
				Logger.Warn(exception, "Coverage - Error getting route pattern.");
			}

			return null;
		}

		// The additional, apparently unecessary, check for IgnoreRoute here is to prevent ASP.NET MVC itself from
		// generating a warning in its own application log. ASP.NET introspects the registered routes in order to generate warnings
		// when a controller does not have a registered route. Since IgnoreRoute is by definition an unreachable rule, including it in
		// result set causes MVC to warn on MVC functionality which by design will generate a 404.
		private static ReflectionTypes InitializeReflectionTypes(Assembly mvcAssembly)
		{
			Type ignoreRouteType = mvcAssembly.GetType("System.Web.Mvc.RouteCollectionExtensions+IgnoreRouteInternal");
			if (ignoreRouteType == null)
			{
				Logger.Warn("Failed to find System.Web.Mvc.RouteCollectionExtensions+IgnoreRouteInternal type in System.Web.Mvc");
				return null;
			}

			Type methodInfoActionDescriptorType = mvcAssembly.GetType("System.Web.Mvc.IMethodInfoActionDescriptor");
			if (methodInfoActionDescriptorType == null)
			{
				Logger.Warn("Failed to find System.Web.Mvc.IMethodInfoActionDescriptor type in System.Web.Mvc");
				return null;
			}

			PropertyInfo methodInfoProperty = methodInfoActionDescriptorType.GetProperty("MethodInfo");
			if (methodInfoProperty == null)
			{
				Logger.Warn(
					"Failed to find MethodInfo property on System.Web.Mvc.IMethodInfoActionDescriptor type in System.Web.Mvc");
				return null;
			}

			return new ReflectionTypes(ignoreRouteType, methodInfoActionDescriptorType, methodInfoProperty);
		}

		private List<RoutePattern> BuildRoutePatternList(List<Route> routes)
		{
			List<RoutePattern> routePatterns = new List<RoutePattern>();
			foreach (Route route in routes)
			{
				RoutePattern routePattern = new RoutePattern(); // serialized
				routePattern.Url = route.Url;

				// serialized
				if (route.Defaults != null)
				{
					// Entries with null values are skipped. Each kept value records its runtime
					// type name with the object, so an int default gives ObjectType
					// "System.Int32".
					foreach (KeyValuePair<string, Object> element in route.Defaults)
					{
						if (element.Value != null)
						{
							RouteItemDictionaryValue itemObject =
								new RouteItemDictionaryValue { ObjectType = element.Value.GetType().ToString(), Object = element.Value };

							routePattern.Defaults.Add(element.Key, itemObject);
						}
					}
				}

				// serialized
				if (route.Constraints != null)
				{
					foreach (KeyValuePair<string, Object> element in route.Constraints)
					{
						if (element.Value != null)
						{
							RouteItemDictionaryValue itemObject =
								new RouteItemDictionaryValue { ObjectType = element.Value.GetType().ToString(), Object = element.Value };

							routePattern.Constraints.Add(element.Key, itemObject);
						}
					}
				}

				if (route.DataTokens != null)
				{
					// Method info is only looked for when the route carries data tokens.
					PopulateDirectMethodInfo(routePattern, route.DataTokens);
				}

				routePatterns.Add(routePattern);
			}

			return routePatterns;
		}


		private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(SystemWebMvcRoutePatternParser));

		/// <summary>
		/// Holds the three lookups from InitializeReflectionTypes. It is only built when all three
		/// are found.
		/// </summary>
		private record ReflectionTypes(
			Type IgnoreRoute,
			Type MethodInfoActionDescriptor,
			PropertyInfo MethodInfoProperty);
	}
}
