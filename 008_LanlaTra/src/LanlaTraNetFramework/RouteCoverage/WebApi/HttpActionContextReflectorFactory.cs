/*
 * Holds the two nested reflector factories and passes them to every HttpActionContextReflector it
 * creates, so all of those build descriptor and controller reflectors the same way. Each Create
 * call returns a fresh instance with its own empty per-type caches.
 */
namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
    using System;

    public class HttpActionContextReflectorFactory : IHttpActionContextReflectorFactory
    {
        private readonly IActionDescriptorReflectorFactory _descriptorReflectorFactory;
        private readonly IHttpControllerContextReflectorFactory _controllerReflectorFactory;

        public HttpActionContextReflectorFactory(IActionDescriptorReflectorFactory descriptorReflectorFactory, IHttpControllerContextReflectorFactory controllerReflectorFactory)
        {
            this._descriptorReflectorFactory = descriptorReflectorFactory;
            this._controllerReflectorFactory = controllerReflectorFactory;
        }

        public IHttpActionContextReflector Create(Type type)
        {
            return new HttpActionContextReflector(type, this._descriptorReflectorFactory, this._controllerReflectorFactory);
        }
    }
}
