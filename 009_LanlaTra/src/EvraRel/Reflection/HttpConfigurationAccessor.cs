/*
 * Reads an HttpConfiguration's VirtualPathRoot and Routes through getters built by reflection. The
 * getters bind only when the wrapped object's full type name is exactly
 * System.Web.Http.HttpConfiguration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace EvraRel.Reflection
{
	public class HttpConfigurationAccessor : IObjectAccessor
	{

		/// <summary>
		/// Only the virtual path getter is checked, but both getters are built under the same
		/// type-name condition.
		/// </summary>
		public bool IsFullyBound { get { return _virtualpath != null; } }

		public object Instance { get { return _instance; } set { _instance = value; } }

		public string VirtualPath { get { return _virtualpath(); } }

		/// <summary>
		/// The configuration's route table (HttpConfiguration.Routes), each route wrapped.
		/// </summary>
		public IEnumerable<HttpRouteAccessor> Routes { get { return _routes().Cast<object>().Select(route => new HttpRouteAccessor(route)); } }

		private readonly Func<string> _virtualpath;
		private readonly Func<IEnumerable> _routes;
		private object _instance;

		public HttpConfigurationAccessor(object instance)
		{
			// Changing Instance later does not redirect the getters; they keep reading the object
			// passed here.
			Instance = instance;

			_virtualpath = Reflect.OnInstance(instance, "System.Web.Http.HttpConfiguration")
				.ForProperty("VirtualPathRoot", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate<string>();

			_routes = Reflect.OnInstance(instance, "System.Web.Http.HttpConfiguration")
				.ForProperty("Routes", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate<IEnumerable>();
		}
	}
}
