/*
 * Gives access to an API description: its relative path, its HTTP method, its reflected action
 * descriptor and its parameter descriptions, where each nested value is itself an accessor.
 */
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection
{
	public interface IApiDescriptionAccessor : IObjectAccessor
	{
		string RelativePath { get; }
		IHttpMethodAccessor HttpMethod { get; }
		IReflectedHttpActionDescriptorAccessor ActionDescriptor { get; }
		System.Collections.ObjectModel.Collection<IApiParameterDescriptionAccessor> ParameterDescriptions { get; }
	}
}
