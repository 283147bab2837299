/*
 * Exposes the Configuration of an object whose exact type is System.Web.Http.HttpServer, wrapped
 * in an HttpConfigurationAccessor.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace EvraRel.Reflection
{
	public class HttpServerAccessor : IObjectAccessor
	{
		public bool IsFullyBound { get { return _configuration != null; } }
		public object Instance { get { return _instance; } set { _instance = value; } }
		public HttpConfigurationAccessor Configuration { get { return _configuration(); } }

		private readonly Func<HttpConfigurationAccessor> _configuration;
		private object _instance;

		public HttpServerAccessor(object instance)
		{
			Instance = instance;

			// The converter runs on every read, so each call returns a new
			// HttpConfigurationAccessor, and a null configuration yields null.
			_configuration = Reflect.OnInstance(instance, "System.Web.Http.HttpServer")
				.ForProperty("Configuration", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate<HttpConfigurationAccessor>(am => new HttpConfigurationAccessor(am));
		}
	}
}
