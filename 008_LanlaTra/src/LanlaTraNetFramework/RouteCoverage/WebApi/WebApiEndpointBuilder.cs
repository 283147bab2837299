using System;
using System.Collections.Concurrent;
using LanlaTraNetFramework.Utilities;

namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
    // WebApiEndpointBuilder is thread-safe, and should be a singleton that can be shared between the AspNetWebApiApplicationCoordinator and the AspNetWebApiParentFactory. It is left as a concrete class because it would
    // otherwise not add much value as an interface.
    //
    // Without it, the AspNetWebApiApplicationCoordinator would have to create reflectors for every action context
    // it inspects, and the AspNetWebApiParentFactory would construct a new empty endpoint dozens of times per second 
    // (the null case). This class ought to be created and used only once for efficiency.
    public class WebApiEndpointBuilder : IWebApiEndpointBuilder
    {
        // _cache is thread-safe since requests can come in on separate threads
        private readonly ConcurrentDictionary<Type, IHttpActionContextReflector> _cache = new ConcurrentDictionary<Type, IHttpActionContextReflector>();
        /// <summary>
        /// One shared empty endpoint is returned for every null context, so callers must not mutate
        /// it.
        /// </summary>
        private readonly WebApiEndpoint _emptyEndpoint = new WebApiEndpoint(new WebApiAction(string.Empty, string.Empty),
                                                                            new WebApiController(string.Empty, string.Empty));
        private readonly IHttpActionContextReflectorFactory _reflectorFactory;

        public WebApiEndpointBuilder(IHttpActionContextReflectorFactory reflectorFactory)
        {
            _reflectorFactory = reflectorFactory;
        }

        public WebApiEndpoint Build(object httpActionContext)
        {
            if (httpActionContext == null)
            {
                // A null context yields empty action and controller names rather than null, so
                // callers never need a null check.
                return _emptyEndpoint;
            }

            // Reflectors are cached per concrete context type, so different Web API versions
            // loaded side by side each get their own reflector.
            IHttpActionContextReflector reflector = GetReflector(httpActionContext.GetType());

            WebApiAction action = reflector.GetAction(httpActionContext);
            WebApiController controller = reflector.GetController(httpActionContext);

            return new WebApiEndpoint(action, controller);
        }

        public object GetControllerConfiguration(object httpActionContext)
        {
            if (httpActionContext == null)
            {
                // With no context there is no configuration to read, so null is returned instead
                // of calling a reflector.
                return null;
            }
            return GetReflector(httpActionContext.GetType()).GetControllerConfiguration(httpActionContext);
        }

        private IHttpActionContextReflector GetReflector(Type type)
        {
            bool result = _cache.TryGetValue(type, out IHttpActionContextReflector reflector);
            if (result)
            {
                return reflector;
            }

            // Two threads missing the cache at once may both create a reflector; TryAdd keeps the
            // first and the second is still returned and used, which is harmless only if the
            // factory's reflectors are interchangeable.
            reflector = _reflectorFactory.Create(type);
            _cache.TryAdd(type, reflector);
            return reflector;
        }
    }
}
