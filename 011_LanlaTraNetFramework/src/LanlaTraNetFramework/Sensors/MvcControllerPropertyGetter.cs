/*
 * Resolves ASP.NET MVC and System.Web routing members by reflection once, then reads controller,
 * route, action and parameter details from MVC objects that callers pass in as plain objects.
 * TryInitialize must succeed before the getters are used, because they read the PropertyInfo and
 * MethodInfo fields that it fills. It returns false instead of throwing when the instance is not
 * from System.Web.Mvc or when any member cannot be found. The getters build strings from those
 * members and return null when a value is missing.
 */
using DalteNo.Logs;
using LanlaTra.Protect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace LanlaTraNetFramework.Sensors
{
	/// <summary>
	/// Getter functions for MVC objects that contain the coverage - related properties
	/// </summary>
	internal class MvcControllerPropertyGetter
	{
		private PropertyInfo _controllerPropertyInfo;
		private PropertyInfo _routeDataPropertyInfo;
		private PropertyInfo _routeDataRoutePropertyInfo;
		private Type _routeType;
		private PropertyInfo _routeUrlPropertyInfo;
		private PropertyInfo _actionDescriptorActionName;
		private MethodInfo _actionDescriptorGetParameters;

		/// <summary>
		/// The object is used only to find the MVC assembly it comes from. Any exception during the
		/// lookups, including one from GetAssemblyFromDomain, is caught and reported as false.
		/// </summary>
		public bool TryInitialize(object cachedInstance)
		{
			try
			{
				var mvcVersionAssembly = cachedInstance.GetType().Assembly;
				if (mvcVersionAssembly.GetName().Name != "System.Web.Mvc")
				{
					return false;
				}

				var mvcAssembly = mvcVersionAssembly.GetType("System.Web.Mvc.ControllerContext");
				var objectType = mvcAssembly;
				if (objectType == null) { return false; }

				var cControllerPropertyInfo = objectType.GetProperty("Controller", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
				if (cControllerPropertyInfo == null) { return false; }

				var cRouteDataPropertyInfo = objectType.GetProperty("RouteData", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
				if (cRouteDataPropertyInfo == null) { return false; }

				// System.Web is looked up among the loaded assemblies rather than taken from the
				// instance, since the routing types live there.
				var systemWebAssembly = this.GetAssemblyFromDomain("System.Web");
				if (systemWebAssembly == null) { return false; }

				var routeDataType = systemWebAssembly.GetType("System.Web.Routing.RouteData");
				if (routeDataType == null) { return false; }

				var cRoutePropertyInfo = routeDataType.GetProperty("Route", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
				if (cRoutePropertyInfo == null) { return false; }

				var routeType = systemWebAssembly.GetType("System.Web.Routing.Route");
				if (routeType == null) { return false; }

				var cUrlPropertyInfo = routeType.GetProperty("Url", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
				if (cUrlPropertyInfo == null) { return false; }

				#region MVC 5.0 - Parameters

				var actionDescriptorType = mvcVersionAssembly.GetType("System.Web.Mvc.ActionDescriptor");
				if (actionDescriptorType == null) { return false; }

				var cActionNamePropertyInfo = actionDescriptorType.GetProperty("ActionName", BindingFlags.Public | BindingFlags.Instance);
				var mGetParameters = actionDescriptorType.GetMethod("GetParameters", BindingFlags.Public | BindingFlags.Instance);
				if (cActionNamePropertyInfo == null || mGetParameters == null) { return false; }
				// These two fields are set before the others, but only after every earlier check
				// has passed, so an early false return leaves them as they were.
				this._actionDescriptorActionName = cActionNamePropertyInfo;
				this._actionDescriptorGetParameters = mGetParameters;

				#endregion

				//If we have gotten this far without returning false, we can now commit 
				//our propertyinfos to the fields of this class
				_controllerPropertyInfo = cControllerPropertyInfo;
				_routeDataPropertyInfo = cRouteDataPropertyInfo;
				_routeDataRoutePropertyInfo = cRoutePropertyInfo;
				_routeType = routeType;
				_routeUrlPropertyInfo = cUrlPropertyInfo;

				return true;
			}
			catch (Exception)
			{
				//no logging here, just return
				return false;
			}
		}

		/// <summary>
		/// Returns the action name of the given action descriptor
		/// </summary>
		public string GetActionName(object cachedInstance)
		{
			// Assumes TryInitialize succeeded. The argument is an ActionDescriptor instance, and a
			// non-string value yields null.
			return this._actionDescriptorActionName.GetValue(cachedInstance, null) as string;
		}

		private Assembly GetAssemblyFromDomain(string name)
		{
			//https://stackoverflow.com/a/32293145
			return AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => assembly.GetName().Name == name);
		}

		/// <summary>
		/// Gets the type name of the controller of the given controller context
		/// </summary>
		public string GetControllerTypeName(object controllerPropertyInfo)
		{
			// The argument is the controller context instance, despite its name. Null is returned
			// when TryInitialize has not set the property.
			var controllerProp = _controllerPropertyInfo;
			if (controllerProp == null)
			{
				return null;
			}

			var controller = controllerProp.GetValue(controllerPropertyInfo, null);
			// Type.ToString gives the namespace-qualified type name of the controller.
			return controller?.GetType().ToString();
		}

		public string GetRouteKey(object cRoutePropertyInfo)
		{
			// The argument is a controller context. Its RouteData is read first, then the route on
			// that RouteData.
			var cRouteData = this._routeDataPropertyInfo.GetValue(cRoutePropertyInfo, null);
			if (cRouteData == null)
			{
				return null;
			}

			var r = this._routeDataRoutePropertyInfo.GetValue(cRouteData, null);
			while (r != null)
			{
				// The comparison is by exact type, so a derived route class or any other route
				// type is keyed by its type name instead of by a URL.
				if (r.GetType() != this._routeType)
				{
					return r.GetType().ToString();
				}

				var routeUrlAsString = this._routeUrlPropertyInfo.GetValue(r, null) as string;
				// The URL template is lowercased, e.g. "Api/{Controller}" becomes
				// "api/{controller}". A null template falls back to the route type name.
				var url = routeUrlAsString == null ? routeUrlAsString : routeUrlAsString.ToLower();
				return url ?? this._routeType.ToString();
			}

			// Reached only when the route is null.
			return null;
		}

		/// <summary>
		/// Returns the parameters of the given action descriptor as a formatted string
		/// </summary>
		public string GetParameters(object objActionDescriptor)
		{
			if (objActionDescriptor == null)
			{
				return null;
			}

			try
			{
				// The result must be an array. Anything else, or an empty array, gives null.
				var objResult = this._actionDescriptorGetParameters.Invoke(objActionDescriptor, null);
				var methodParameters = objResult as Array;
				if (methodParameters == null || methodParameters.Length == 0)
				{
					return null;
				}

				var sb = new System.Text.StringBuilder();
				Type objParameterDescriptorType = null;
				PropertyInfo parameterTypePropertyInfo = null;
				PropertyInfo parameterNamePropertyInfo = null;

				// Property lookups are made once from the first descriptor's type and reused for
				// the rest, so every element is read through that type's properties.
				foreach (var methoDescriptor in methodParameters)
				{
					if (objParameterDescriptorType == null)
					{
						objParameterDescriptorType = methoDescriptor.GetType();
					}

					if (parameterTypePropertyInfo == null)
					{
						parameterTypePropertyInfo = objParameterDescriptorType.GetProperty("ParameterType",
							BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
					}

					// A missing property or a null value abandons the whole result with null
					// rather than returning a partial list.
					if (parameterTypePropertyInfo == null) { return null; }

					var pType = parameterTypePropertyInfo.GetValue(methoDescriptor, null) as Type;
					if (pType == null) { return null; }

					if (parameterNamePropertyInfo == null)
					{
						parameterNamePropertyInfo = objParameterDescriptorType.GetProperty("ParameterName",
							BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
					}

					if (parameterNamePropertyInfo == null) { return null; }

					var pName = parameterNamePropertyInfo.GetValue(methoDescriptor, null) as string;
					if (pName == null) { return null; }

					// Append(object) uses Type.ToString, so two parameters build "System.Int32 id,
					// System.String name, " and the trailing ", " is then trimmed.
					sb.Append(pType).Append(" ").Append(pName).Append(", ");
				}

				if (sb.Length > 2)
				{
					sb.Remove(sb.Length - 2, 2);
				}

				return sb.ToString();
			}
			catch (Exception e)
			{
				//A blocked attack surfaces as a TargetInvocationException whose inner exception
				//is an AttackBlockedException; that case is expected and is not logged.
				if (!(e is TargetInvocationException targetInvocationException && targetInvocationException.InnerException is AttackBlockedException))
				{ Logging.LogWarning(() => $"Coverage - {nameof(MvcControllerPropertyGetter)}.{nameof(GetParameters)}: Error: {e}"); }
			}

			// Reached only after a caught exception.
			return null;
		}
	}
}
