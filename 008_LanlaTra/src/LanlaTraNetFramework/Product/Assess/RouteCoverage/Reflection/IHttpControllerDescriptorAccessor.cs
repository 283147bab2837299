/*
 * Gives access to the controller type of a controller descriptor.
 */
using System;
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection
{
	public interface IHttpControllerDescriptorAccessor : IObjectAccessor
	{
		Type ControllerType { get; }
	}
}
