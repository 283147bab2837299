/*
 * Creates a fresh HttpControllerContextReflector for the given context type on every call and does
 * no caching of its own.
 */
namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
    using System;

    public class HttpControllerContextReflectorFactory : IHttpControllerContextReflectorFactory
    {
        public IHttpControllerContextReflector Create(Type type)
        {
            return new HttpControllerContextReflector(type);
        }
    }
}
