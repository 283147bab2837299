/*
 * Gives access to an API parameter description through its reflected parameter descriptor
 * accessor.
 */
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection
{
	public interface IApiParameterDescriptionAccessor : IObjectAccessor
	{
		IReflectedHttpParameterDescriptorAccessor ParameterDescriptor { get; }
	}
}
