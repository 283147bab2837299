using System;
using System.Collections.Generic;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace EvraRel.Reflection
{
	/// <summary>
	/// One Web API route (System.Web.Http.Routing.IHttpRoute) of HttpConfigurationAccessor.Routes,
	/// read without referencing Web API types.
	/// </summary>
	public class HttpRouteAccessor : IObjectAccessor
	{
		public bool IsFullyBound { get { return _routetemplate != null && _defaults != null && _constraints != null; } }
		public object Instance { get { return _instance; } set { _instance = value; } }
		public string RouteTemplate { get { return _routetemplate(); } }
		public IDictionary<string, object> Defaults { get { return _defaults(); } }
		public IDictionary<string, object> Constraints { get { return _constraints(); } }

		private readonly Func<string> _routetemplate;
		private readonly Func<IDictionary<string, object>> _defaults;
		private readonly Func<IDictionary<string, object>> _constraints;
		private object _instance;

		public HttpRouteAccessor(object instance)
		{
			Instance = instance;

			var route = Reflect.OnInterfaceInstance(instance, "System.Web.Http.Routing.IHttpRoute");
			_routetemplate = route.ForProperty("RouteTemplate", BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<string>();
			_defaults = route.ForProperty("Defaults", BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<IDictionary<string, object>>();
			_constraints = route.ForProperty("Constraints", BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<IDictionary<string, object>>();
		}
	}
}
