/*
 * Uses reflection to read controller, route, action and parameter details from ASP.NET MVC and
 * System.Web routing objects, passed in as plain objects. StoreMvcProperties must succeed first,
 * because it resolves the PropertyInfo and MethodInfo members that the getters read through.
 * GetController, GetRouteName and GetParameters return null when an intermediate object or member
 * is missing, and GetParameters also logs and absorbs exceptions.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using DalteNo.Logs;
using LanlaTra.Protect;

namespace LanlaTraNetFramework.Sensors
{
	internal class MvcControllerPropertyGetter
	{
		private PropertyInfo _controller;

		private PropertyInfo _routeData;

		private PropertyInfo _route;

		private Type _routeType;

		private PropertyInfo _url;

		private PropertyInfo _action;

		private MethodInfo _getParameters;

		/// <summary>
		/// Accepts only an object whose type comes from the assembly named System.Web.Mvc. Any
		/// other assembly, any missing type or member, or any exception gives false. The fields are
		/// assigned only after every lookup succeeds, so a failed call leaves previously cached
		/// members unchanged.
		/// </summary>
		public bool StoreMvcProperties(object objController)
		{
			try
			{
				var mvcAssembly = objController.GetType().Assembly;
				if (mvcAssembly.GetName().Name == "System.Web.Mvc") {
					var ccType = mvcAssembly.GetType("System.Web.Mvc.ControllerContext");
					if (ccType == null) {
						return false;
					}
					var controller = ccType.GetProperty("Controller", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
					if (controller == null) {
						return false;
					}

					var routeData = ccType.GetProperty("RouteData", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
					if (routeData == null) {
						return false;
					}

					// RouteData and Route are defined in System.Web, not in the MVC assembly, so
					// that assembly is looked up among those already loaded in the current
					// AppDomain.
					var systemWebAssembly = GetAssemblyByName("System.Web");
					if (systemWebAssembly == null) {
						return false;
					}

					var routeDataType = systemWebAssembly.GetType("System.Web.Routing.RouteData");
					if (routeDataType == null) {
						return false;
					}

					var route = routeDataType.GetProperty("Route", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
					if (route == null) {
						return false;
					}

					var routeType = systemWebAssembly.GetType("System.Web.Routing.Route");
					if (routeType == null) {
						return false;
					}

					var url = routeType.GetProperty("Url", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
					if (url == null) {
						return false;
					}

					var actionDescriptorType = mvcAssembly.GetType("System.Web.Mvc.ActionDescriptor");
					if (actionDescriptorType == null) {
						return false;
					}

					var action = actionDescriptorType.GetProperty("ActionName", BindingFlags.Instance | BindingFlags.Public);
					var getParameters = actionDescriptorType.GetMethod("GetParameters", BindingFlags.Instance | BindingFlags.Public);
					if ((action == null) || (getParameters == null)) {
						return false;
					}

					_controller = controller;
					_routeData = routeData;
					_route = route;
					_routeType = routeType;
					_url = url;
					_action = action;
					_getParameters = getParameters;
					return true;
				}
			} catch (Exception) {
				return false;
			}
			return false;
		}

		/// <summary>
		/// Depends on a successful StoreMvcProperties call, because _action is not checked for null
		/// here.
		/// </summary>
		public string GetActionName(object objActionDescriptor)
		{
			return _action.GetValue(objActionDescriptor, null) as string;
		}

		private Assembly GetAssemblyByName(string name)
		{
			// SingleOrDefault returns null when no loaded assembly has the name and throws when
			// more than one does; inside StoreMvcProperties that exception becomes a false result.
			return AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => assembly.GetName().Name == name);
		}

		/// <summary>
		/// Returns the full type name of the controller instance held by the context, for example
		/// "MyApp.Controllers.HomeController".
		/// </summary>
		public string GetController(object objController)
		{
			var obj = _controller;
			if (obj == null) {
				return null;
			}
			var obj2 = obj.GetValue(objController, null);
			if (obj2 == null) {
				return null;
			}
			var type = obj2.GetType();
			if (type == null) {
				return null;
			}
			return type.ToString();
		}

		/// <summary>
		/// Follows context.RouteData.Route. If the route's type is not exactly Route (a subclass
		/// also counts as different), it returns that type's name. If the route has no Url, it
		/// returns the Route type name. Otherwise it returns the URL pattern in lowercase, so
		/// "{Controller}/{Action}" becomes "{controller}/{action}".
		/// </summary>
		public string GetRouteName(object objControllerContext)
		{
			var obj = _routeData.GetValue(objControllerContext, null);
			if (obj == null) {
				return null;
			}
			object obj3 = _route.GetValue(obj, null);
			if (obj3 == null) {
				return null;
			}
			if (obj3.GetType() != _routeType) {
				return obj3.GetType().ToString();
			}
			var obj4 = _url.GetValue(obj3, null) as string;
			if (obj4 == null) {
				return _routeType.ToString();
			}
			return obj4.ToLower();
		}

		public string GetParameters(object objActionDescriptor)
		{
			if (objActionDescriptor == null) {
				return null;
			}
			try {

			var obj = _getParameters.Invoke(objActionDescriptor, null) as Array;
			if (obj == null || obj.Length == 0) {
				return null;
			}
			var stringBuilder = new StringBuilder();
			Type type = null;
			PropertyInfo propertyInfo = null;
			PropertyInfo propertyInfo2 = null;
			
			// The property lookups are resolved from the first element's type and reused for all
			// later elements. If any element lacks a type or a name, the whole result is null.
			foreach (var current in obj)
			{
				if (type == null) {
					type = current.GetType();
				}
				if (propertyInfo == null) {
					propertyInfo = type.GetProperty("ParameterType", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				}

				if (propertyInfo == null) {
					return null;
				}
				var type2 = propertyInfo.GetValue(current, null) as Type;
				if (type2 == null) {
					return null;
				}

				if (propertyInfo2 == null) {
					propertyInfo2 = type.GetProperty("ParameterName", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				}
				if (propertyInfo2 == null) {
					return null;
				}

				var text = propertyInfo2.GetValue(current, null) as string;
				if (text == null) {
					return null;
				}
				// Appending the Type writes its full name, which builds text such as "System.Int32
				// id, System.String name, ".
				stringBuilder.Append(type2).Append(" ").Append(text).Append(", ");
			}

			// Trims the trailing ", " left after the last parameter.
			if (stringBuilder.Length > 2) {
				stringBuilder.Remove(stringBuilder.Length - 2, 2);
			}
			return stringBuilder.ToString();
			} catch (Exception e) {
				// An AttackBlockedException thrown inside the invoked method arrives wrapped in a
				// TargetInvocationException and is not logged. Any other exception is logged as a
				// warning. In both cases the method falls through and returns null.
				if (!((e as TargetInvocationException)?.InnerException is AttackBlockedException)) {
					Logging.LogWarning(() => string.Format("Coverage - {0}.{1}: Error: {2}", "MvcControllerPropertyGetter", "GetParameters", e));
				}
			}
			return null;
		}
	}
}
