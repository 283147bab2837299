/*
 * Creates an action descriptor reflector for the given type.
 */
using System;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
	public interface IActionDescriptorReflectorFactory
	{
		IActionDescriptorReflector Create(Type type);
	}
}
