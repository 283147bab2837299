/*
 * Builds a new ActionDescriptorReflector for the given descriptor type on each call and does no
 * caching of its own.
 */
namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
    using System;

    public class ActionDescriptorReflectorFactory : IActionDescriptorReflectorFactory
    {
        public IActionDescriptorReflector Create(Type type)
        {
            return new ActionDescriptorReflector(type);
        }
    }
}
