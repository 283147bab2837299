/*
 * Turns a Web API action context object into a WebApiEndpoint of action and controller, and
 * fetches its controller configuration. Both jobs are handed to a reflector chosen by the
 * context's runtime type. Reflectors come from the injected factory and are cached per type, so
 * later calls with the same context type skip the factory.
 */
using System;
using System.Collections.Concurrent;

namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
	public class WebApiEndpointBuilder : IWebApiEndpointBuilder
	{
		private readonly IHttpActionContextReflectorFactory _reflectorFactory;

		private readonly ConcurrentDictionary<Type, IHttpActionContextReflector> _cache = new ConcurrentDictionary<Type, IHttpActionContextReflector>();

		/// <summary>
		/// The same empty endpoint instance is returned for every null context.
		/// </summary>
		private readonly WebApiEndpoint _emptyEndpoint = new WebApiEndpoint(new WebApiAction(string.Empty, string.Empty), new WebApiController(string.Empty, string.Empty));

		public WebApiEndpointBuilder(IHttpActionContextReflectorFactory reflectorFactory)
		{
			_reflectorFactory = reflectorFactory;
		}

		public WebApiEndpoint Build(object httpActionContext)
		{
			if (httpActionContext == null)
			{
				return _emptyEndpoint;
			}
			IHttpActionContextReflector reflector = GetReflector(httpActionContext.GetType());
			WebApiAction action = reflector.GetAction(httpActionContext);
			WebApiController controller = reflector.GetController(httpActionContext);
			return new WebApiEndpoint(action, controller);
		}

		public object GetControllerConfiguration(object httpActionContext)
		{
			if (httpActionContext == null)
			{
				return null;
			}
			Type type = httpActionContext.GetType();
			return GetReflector(type).GetControllerConfiguration(httpActionContext);
		}

		private IHttpActionContextReflector GetReflector(Type type)
		{
			if (_cache.TryGetValue(type, out var value))
			{
				return value;
			}
			// If two threads miss at once, each creates a reflector. TryAdd keeps whichever was
			// stored first, and the other caller still uses its own for that call.
			value = _reflectorFactory.Create(type);
			_cache.TryAdd(type, value);
			return value;
		}
	}
}
