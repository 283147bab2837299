/*
 * Gives access to a parameter descriptor's type and name.
 */
using System;
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection
{
	public interface IReflectedHttpParameterDescriptorAccessor : IObjectAccessor
	{
		Type ParameterType { get; }
		string ParameterName { get; }
	}
}
