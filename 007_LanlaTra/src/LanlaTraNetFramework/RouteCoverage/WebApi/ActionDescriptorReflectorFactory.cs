/*
 * Creates a new ActionDescriptorReflector for each requested type, so its reflection lookups run
 * again on every call.
 */
using System;

namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
    public class ActionDescriptorReflectorFactory : IActionDescriptorReflectorFactory
    {
        public IActionDescriptorReflector Create(Type type)
        {
            return new ActionDescriptorReflector(type);
        }
    }
}
