/*
 * Turns an action-context object of any runtime type into a WebApiEndpoint made of its action and
 * controller, and also reads the context's controller configuration. Both paths get a reflector
 * for the context's runtime type from a concurrent cache, creating one through the factory the
 * first time that type appears.
 */
using LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi;
using System;
using System.Collections.Concurrent;
using System.Net.Http;

using LanlaTraNetFramework.RouteCoverage.WebApi;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
    public class WebApiEndpointBuilder : IWebApiEndpointBuilder
    {
        private readonly ConcurrentDictionary<Type, IHttpActionContextReflector> _cache = new ConcurrentDictionary<Type, IHttpActionContextReflector>();
        /// <summary>
        /// One shared result for a null context, with empty strings for the action and controller,
        /// so Build never returns null.
        /// </summary>
        private readonly WebApiEndpoint _emptyEndpoint = new WebApiEndpoint(new WebApiAction(String.Empty, String.Empty), new WebApiController(string.Empty, String.Empty));
        private readonly IHttpActionContextReflectorFactory _reflectorFactory;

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

            var reflector = GetReflector(httpActionContext.GetType());
            var action = reflector.GetAction(httpActionContext);
            var controller = reflector.GetController(httpActionContext);

            return new WebApiEndpoint(action, controller);
        }

        public object GetControllerConfiguration(object httpActionContext)
        {
            if (httpActionContext == null)
            {
                // Unlike Build, a null context gives null here rather than an empty placeholder.
                return null;
            }

            return GetReflector(httpActionContext.GetType()).GetControllerConfiguration(httpActionContext);
        }

        private IHttpActionContextReflector GetReflector(Type type)
        {
            // If two threads miss at once, both call the factory. TryAdd keeps only the first
            // entry, yet each caller uses the reflector it made itself.
            if (_cache.TryGetValue(type, out var reflector))
            {
                return reflector;
            }

            reflector = _reflectorFactory.Create(type);
            _cache.TryAdd(type, reflector);
            return reflector;
        }
    }
}
