/*
 * Creates a new ActionDescriptorReflector for the given descriptor type on every call, with no
 * caching.
 */
using System;
namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
    public class ActionDescriptorReflectorFactory : IActionDescriptorReflectorFactory
    {
        public IActionDescriptorReflector Create(Type type) => new ActionDescriptorReflector(type);
    }
}
